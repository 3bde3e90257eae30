using System;
using System.Collections.Generic;

namespace IF.APM.App.Http.Api.Client
{
    public enum Scope { User, Environment, Organization, Global }

    public enum EnergyState { Rested, Normal, Exhausted }

    public class GridPickerListViewModel
    {
        public ICollection<GridPickerItemViewModel> Items { get; set; }
    }

    /// <summary>One grid the user may enter, with its environment.</summary>
    public class GridPickerItemViewModel
    {
        public Guid? SecondaryId { get; set; }
        public string Name { get; set; }
        public Guid? EnvironmentSecondaryId { get; set; }
        public string EnvironmentName { get; set; }
        public string Description { get; set; }
        public bool ShowBanner { get; set; }
        public Scope? Scope { get; set; }
        public int? NodeCount { get; set; }
    }

    public class GridViewModel : GridPickerItemViewModel
    {
        public string LayoutSource { get; set; }
    }

    public class SpaceListViewModel
    {
        public ICollection<SpaceItemViewModel> Items { get; set; }
    }

    public class SpaceItemViewModel
    {
        public Guid? SecondaryId { get; set; }
        public string Name { get; set; }
        public string LayoutId { get; set; }
    }

    public class EnterInstanceInputModel
    {
        public EnterInstanceInputModel(Guid targetSecondaryId)
        {
            TargetSecondaryId = targetSecondaryId;
        }

        public Guid TargetSecondaryId { get; set; }
    }

    /// <summary>The instance entered, the assistant's model tiers there, and its energy.</summary>
    public class EnterInstanceViewModel
    {
        public InstanceViewModel Instance { get; set; }
        public InstanceBusViewModel Bus { get; set; }
        public InstanceAssistantViewModel Assistant { get; set; }
        public EnergyViewModel Energy { get; set; }
    }

    public class InstanceViewModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public Scope? Scope { get; set; }
    }

    public class InstanceAssistantViewModel
    {
        public ModelTiersViewModel Tiers { get; set; }
    }

    public class ModelTiersViewModel
    {
        public ModelTierInfoViewModel Heavy { get; set; }
        public ModelTierInfoViewModel Medium { get; set; }
        public ModelTierInfoViewModel Light { get; set; }
    }

    public class ModelTierInfoViewModel
    {
        public string DeploymentName { get; set; }
    }

    public class EnergyViewModel
    {
        public EnergyState? State { get; set; }
        public int? Level { get; set; }
    }

    public class RichClientVersionViewModel
    {
        public string Version { get; set; }
    }

    public class TokenCreateModel
    {
        public TokenCreateModel(int expiresInMinutes, Guid? gridSecondaryId, Guid? facilitySecondaryId,
            Guid? streamSecondaryId, ICollection<string> scopes)
        {
            ExpiresInMinutes = expiresInMinutes;
            GridSecondaryId = gridSecondaryId;
            FacilitySecondaryId = facilitySecondaryId;
            StreamSecondaryId = streamSecondaryId;
            Scopes = scopes;
        }

        public int ExpiresInMinutes { get; set; }
        public Guid? GridSecondaryId { get; set; }
        public Guid? FacilitySecondaryId { get; set; }
        public Guid? StreamSecondaryId { get; set; }
        public ICollection<string> Scopes { get; set; }
    }

    public class PersonalAccessTokenViewModel
    {
        public string AccessToken { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
    }
}
