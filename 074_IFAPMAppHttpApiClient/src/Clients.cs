using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IF.Api.Http.Abstractions;

namespace IF.APM.App.Http.Api.Client
{
    // Each client is partial: an API area added later puts its members in a file of its own.

    /// <summary>Grids, spaces and entering an instance.</summary>
    public partial interface IGeneralClient
    {
        Task<GridPickerListViewModel> GetGridPickerAsync(CancellationToken cancellationToken = default);
        Task<GridViewModel> GetGridAsync(Guid secondaryId, CancellationToken cancellationToken = default);
        Task<SpaceListViewModel> GetSpacesAsync(CancellationToken cancellationToken = default);
        Task<EnterInstanceViewModel> EnterInstanceAsync(EnterInstanceInputModel body, CancellationToken cancellationToken = default);
    }

    public partial class GeneralClient : ApiClientBase, IGeneralClient
    {
        public GeneralClient(ApiClientConfiguration configuration, HttpClient httpClient) : base(configuration, httpClient) { }

        public Task<GridPickerListViewModel> GetGridPickerAsync(CancellationToken cancellationToken = default)
            => GetAsync<GridPickerListViewModel>("api/grids/picker", cancellationToken);

        public Task<GridViewModel> GetGridAsync(Guid secondaryId, CancellationToken cancellationToken = default)
            => GetAsync<GridViewModel>("api/grids/" + secondaryId.ToString("D"), cancellationToken);

        public Task<SpaceListViewModel> GetSpacesAsync(CancellationToken cancellationToken = default)
            => GetAsync<SpaceListViewModel>("api/spaces", cancellationToken);

        public Task<EnterInstanceViewModel> EnterInstanceAsync(EnterInstanceInputModel body, CancellationToken cancellationToken = default)
            => PostAsync<EnterInstanceViewModel>("api/instances/enter", body ?? throw new ArgumentNullException(nameof(body)), cancellationToken);
    }

    /// <summary>Client preferences and releases.</summary>
    public partial interface IPreferencesClient
    {
        Task<RichClientVersionViewModel> GetRichClientLatestVersionAsync(Guid richClientId, string platform,
            Guid environmentSecondaryId, bool stable, CancellationToken cancellationToken = default);
    }

    public partial class PreferencesClient : ApiClientBase, IPreferencesClient
    {
        public PreferencesClient(ApiClientConfiguration configuration, HttpClient httpClient) : base(configuration, httpClient) { }

        public Task<RichClientVersionViewModel> GetRichClientLatestVersionAsync(Guid richClientId, string platform,
            Guid environmentSecondaryId, bool stable, CancellationToken cancellationToken = default)
            => GetAsync<RichClientVersionViewModel>("api/richclients/" + richClientId.ToString("D") + "/versions/latest",
                cancellationToken, ("platform", platform), ("environmentSecondaryId", environmentSecondaryId), ("stable", stable));
    }

    /// <summary>Tokens the API mints for the signed-in user.</summary>
    public partial interface ISecurityClient
    {
        Task<PersonalAccessTokenViewModel> CreatePersonalAccessTokenAsync(TokenCreateModel body, CancellationToken cancellationToken = default);
    }

    public partial class SecurityClient : ApiClientBase, ISecurityClient
    {
        public SecurityClient(ApiClientConfiguration configuration, HttpClient httpClient) : base(configuration, httpClient) { }

        public Task<PersonalAccessTokenViewModel> CreatePersonalAccessTokenAsync(TokenCreateModel body, CancellationToken cancellationToken = default)
            => PostAsync<PersonalAccessTokenViewModel>("api/security/tokens", body ?? throw new ArgumentNullException(nameof(body)), cancellationToken);
    }

    /// <summary>Telemetry reads (their endpoints come with the grid scene).</summary>
    public partial interface IAPMClient { }

    public partial class APMClient : ApiClientBase, IAPMClient
    {
        public APMClient(ApiClientConfiguration configuration, HttpClient httpClient) : base(configuration, httpClient) { }
    }

    /// <summary>Chat and speech through the server (their endpoints come with the assistant).</summary>
    public partial interface IAssistantClient { }

    public partial class AssistantClient : ApiClientBase, IAssistantClient
    {
        public AssistantClient(ApiClientConfiguration configuration, HttpClient httpClient) : base(configuration, httpClient) { }
    }
}
