using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IF.APM.App.Http.Api.Client
{
    /// <summary>A grid's service versions, and the same-service rulings (rename proposals and their history).</summary>
    public partial interface IAPMClient
    {
        Task<ServiceVersionListViewModel> GetGridServiceVersionsAsync(Guid gridSecondaryId, DateTimeOffset rangeStart, DateTimeOffset? rangeEnd,
            string nodeId, string version, string sort, string cursor, int? pageSize, CancellationToken cancellationToken = default);
        Task<RulingProposalListViewModel> GetGridRulingProposalsAsync(Guid gridSecondaryId, string nodeId, string kind, string principalKind,
            IEnumerable<string> status, DateTimeOffset? from, DateTimeOffset? to, string sort, string cursor, int? pageSize, CancellationToken cancellationToken = default);
        Task<RenameHistoryListViewModel> GetGridRenameHistoryAsync(Guid gridSecondaryId, string nodeId, string cursor, int? pageSize, CancellationToken cancellationToken = default);
        Task<RulingViewModel> ConfirmRenameAsync(Guid gridSecondaryId, Guid proposalSecondaryId, string idempotencyKey, CancellationToken cancellationToken = default);
        Task<RulingViewModel> RejectRenameAsync(Guid gridSecondaryId, Guid proposalSecondaryId, string idempotencyKey, string reason, CancellationToken cancellationToken = default);
        Task<RulingViewModel> UndoRenameAsync(Guid gridSecondaryId, Guid rulingSecondaryId, string idempotencyKey, string reason, CancellationToken cancellationToken = default);
    }

    public partial class APMClient
    {
        private static string Grid(Guid grid, string rest) => "api/grids/" + grid.ToString("D") + "/" + rest;

        public Task<ServiceVersionListViewModel> GetGridServiceVersionsAsync(Guid gridSecondaryId, DateTimeOffset rangeStart, DateTimeOffset? rangeEnd,
            string nodeId, string version, string sort, string cursor, int? pageSize, CancellationToken cancellationToken = default)
            => GetAsync<ServiceVersionListViewModel>(Grid(gridSecondaryId, "service-versions"), cancellationToken,
                ("rangeStart", rangeStart.ToString("O")), ("rangeEnd", rangeEnd?.ToString("O")), ("nodeId", nodeId), ("version", version),
                ("sort", sort), ("cursor", cursor), ("pageSize", pageSize));

        public Task<RulingProposalListViewModel> GetGridRulingProposalsAsync(Guid gridSecondaryId, string nodeId, string kind, string principalKind,
            IEnumerable<string> status, DateTimeOffset? from, DateTimeOffset? to, string sort, string cursor, int? pageSize, CancellationToken cancellationToken = default)
            => GetAsync<RulingProposalListViewModel>(Grid(gridSecondaryId, "rulings/proposals"), cancellationToken,
                ("nodeId", nodeId), ("kind", kind), ("principalKind", principalKind), ("status", status == null ? null : string.Join(",", status)),
                ("from", from?.ToString("O")), ("to", to?.ToString("O")), ("sort", sort), ("cursor", cursor), ("pageSize", pageSize));

        public Task<RenameHistoryListViewModel> GetGridRenameHistoryAsync(Guid gridSecondaryId, string nodeId, string cursor, int? pageSize, CancellationToken cancellationToken = default)
            => GetAsync<RenameHistoryListViewModel>(Grid(gridSecondaryId, "rulings/renames"), cancellationToken,
                ("nodeId", nodeId), ("cursor", cursor), ("pageSize", pageSize));

        public Task<RulingViewModel> ConfirmRenameAsync(Guid gridSecondaryId, Guid proposalSecondaryId, string idempotencyKey, CancellationToken cancellationToken = default)
            => Decide(Grid(gridSecondaryId, "rulings/proposals/" + proposalSecondaryId.ToString("D") + "/confirm"), idempotencyKey, null, cancellationToken);

        public Task<RulingViewModel> RejectRenameAsync(Guid gridSecondaryId, Guid proposalSecondaryId, string idempotencyKey, string reason, CancellationToken cancellationToken = default)
            => Decide(Grid(gridSecondaryId, "rulings/proposals/" + proposalSecondaryId.ToString("D") + "/reject"), idempotencyKey, reason, cancellationToken);

        public Task<RulingViewModel> UndoRenameAsync(Guid gridSecondaryId, Guid rulingSecondaryId, string idempotencyKey, string reason, CancellationToken cancellationToken = default)
            => Decide(Grid(gridSecondaryId, "rulings/" + rulingSecondaryId.ToString("D") + "/undo"), idempotencyKey, reason, cancellationToken);

        private async Task<RulingViewModel> Decide(string path, string idempotencyKey, string reason, CancellationToken cancellationToken)
        {
            using var request = CreateRequest(HttpMethod.Post, path, new { reason }, null);
            if (!string.IsNullOrEmpty(idempotencyKey)) request.Headers.Add("Idempotency-Key", idempotencyKey);
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw Failure(response, text);
            return string.IsNullOrEmpty(text) ? null : System.Text.Json.JsonSerializer.Deserialize<RulingViewModel>(text, Json);
        }
    }

    public class ServiceVersionListViewModel
    {
        public ICollection<ServiceVersionViewModel> Items { get; set; }
        public string NextLink { get; set; }
    }

    public class ServiceVersionViewModel
    {
        public string NodeId { get; set; }
        public string Version { get; set; }
        public bool? Current { get; set; }
        public DateTimeOffset? FirstSeenAt { get; set; }
        public DateTimeOffset? LastSeenAt { get; set; }
        public bool? FirstSeenAtRangeStart { get; set; }
    }

    public class PrincipalViewModel
    {
        public string DisplayName { get; set; }
    }

    public class RulingProposalListViewModel
    {
        public ICollection<RulingProposalViewModel> Items { get; set; }
        public string NextLink { get; set; }
    }

    public class RulingProposalViewModel
    {
        public Guid? ProposalSecondaryId { get; set; }
        public string FromNodeId { get; set; }
        public string ToNodeId { get; set; }
        public string Basis { get; set; }
        public DateTimeOffset? ProposedAt { get; set; }
        public PrincipalViewModel ProposedBy { get; set; }
        public string PrincipalKind { get; set; }
    }

    public class RenameHistoryListViewModel
    {
        public ICollection<RenameHistoryEntryViewModel> Items { get; set; }
        public string NextLink { get; set; }
    }

    public class RenameHistoryEntryViewModel
    {
        public Guid? RulingSecondaryId { get; set; }
        public bool? CanSeparateAgain { get; set; }
        public string FromNodeId { get; set; }
        public string ToNodeId { get; set; }
        public PrincipalViewModel By { get; set; }
        public DateTimeOffset? At { get; set; }
        public string HistoryKind { get; set; }
    }

    public class RulingViewModel
    {
        public Guid? RulingSecondaryId { get; set; }
        public string Outcome { get; set; }
    }
}
