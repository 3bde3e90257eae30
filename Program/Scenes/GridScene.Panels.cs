/*
 * Builds the grid's panels in code: one "Panels" object carries the shared panel components, and
 * table screens, demo screens, a timeline, a stage chart and a filter ring hang under it, while
 * tooltips, view buttons and the filter buttons go on the canvas. BuildPanels drives everything,
 * and small helpers each create one child object with its components and return the piece the
 * caller wires into a control's fields. The rename row and the filter option are built with no
 * parent and handed to their controls as templates. Order matters in places: the ClearFilters
 * button must exist before the filter monitor looks it up by name.
 */
using System.Collections.Generic;
using System.Linq;
using ChartAndGraph;
using IF.Unity.UI.ContentScreen.Scripts;
using IF.Unity.UI.ScreenRing.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Demo;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;
using Scenes.Grid.Scripts;
using Scenes.Grid.Scripts.Camera;
using Scenes.Grid.Scripts.Chart;
using Scenes.Grid.Scripts.Statistics;
using Scenes.Grid.Scripts.Table;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Program.Scenes
{
    public static partial class GridScene
    {
        /// <summary>Where the filter ring stands, beside the avatar's way in and clear of the core's portal room.</summary>
        public static readonly Vector3 FilterRingAt = new Vector3(-20f, 0f, -12f);

        /// <summary>
        /// The panels: the live tables on the screens around the grid, each facility's card (tables, tooltip, renames),
        /// the demo screens, the trace filter ring, the timeline playhead, the view buttons, the stage chart, GenAI
        /// pricing and the fire budget.
        /// </summary>
        static partial void BuildPanels(Parts grid)
        {
            // All five panel-wide components live on this one object, so the tooltip manager below
            // is fetched from it rather than created on its own.
            var panels = Child(grid.Root.transform, "Panels", typeof(GenAiPricingProviderControl), typeof(FacilityFireBudgetControl),
                typeof(TraceStageCountingControl), typeof(DemoScreenDataControl), typeof(MouseToolTipManagerControl));

            // The mouse tooltips on the canvas; F6 copies the one shown (as the tooltips say).
            var tooltips = panels.GetComponent<MouseToolTipManagerControl>();
            // Both tooltips are canvas text objects that follow the mouse, because Tooltip sets
            // UseMousePosition on each one.
            tooltips.SimpleMouseToolTip = Tooltip(grid.Canvas.transform, "SimpleTooltip");
            tooltips.DetailedMouseToolTip = Tooltip(grid.Canvas.transform, "DetailedTooltip");
            tooltips.CopyAction = InputActionReference.Create(new InputAction("Copy", InputActionType.Button, "<Keyboard>/f6"));

            // Every table screen below goes under Screens. Each Table call gives it one
            // equal-width column per header and attaches the named provider, so Services ends up
            // with six columns, each with Width 1.
            var screens = Child(panels.transform, "Screens");
            Table<ServiceTableDataProvider>(screens.transform, "Services", "Service", "Alias", "Status", "Ops", "Idle", "Edges");
            Table<DependencyTableDataProvider>(screens.transform, "Dependencies", "Dependency", "Driver", "Status", "Ops", "Idle");
            Table<ErrorTableDataProvider>(screens.transform, "RecentErrors", "Service", "Instance", "Time", "Operation", "Duration");
            Table<LogTableDataProvider>(screens.transform, "RecentLogs", "Service", "Instance", "Time", "Message", "Severity");
            Table<ConsumableTableDataProvider>(screens.transform, "Consumables", "Type", "Machine", "Time");
            Table<ConsumerTableDataProvider>(screens.transform, "Consumers", "Consumer", "Machine", "Time");
            Table<CorrelationTableDataProvider>(screens.transform, "Correlations", "Correlation", "Seen", "Done", "Type");
            Table<MachineTableDataProvider>(screens.transform, "Machines", "Environment", "Machine", "Instance", "CPU", "RAM", "Time");
            Table<ShardKeyTableDataProvider>(screens.transform, "ShardKeys", "Shard key", "Share %", "Machine", "Time");
            Table<SystemGenAiCostTableDataProvider>(screens.transform, "GenAiCost", "System", "Cost", "Burn", "Tokens", "In/Out");

            // The demo screens: off until the Demo preference is on; each shows one CSV of Data/Demo.
            var toggle = Child(panels.transform, "DemoScreens", typeof(DemoScreenToggleControl)).GetComponent<DemoScreenToggleControl>();
            // Range(1, 3) yields 1, 2 and 3, which makes DemoScreen1 through DemoScreen3. ToArray
            // runs the Select at once, so the objects are created here rather than each time
            // Screens is enumerated.
            toggle.Screens = Enumerable.Range(1, 3).Select(i =>
            {
                var screen = Child(toggle.transform, "DemoScreen" + i, typeof(PanelContentControl));
                screen.GetComponent<PanelContentControl>().Title = Label(screen.transform, "Title");
                // Eight empty headers give each demo table eight columns with no header text.
                Table<DemoTableDataProvider>(screen.transform, "Table", "", "", "", "", "", "", "", "");
                return screen;
            }).ToArray();

            // Each facility's card, on the prefab every facility is made from.
            using (Engine.Assets())
                FacilityCard(grid.Services.Facility);

            // The timeline: a playhead that sweeps the grid once a minute.
            var timeline = Child(panels.transform, "Timeline", typeof(TimelineClockControl)).GetComponent<TimelineClockControl>();
            // Realtime points at the playhead object, and RealtimeValue points at the Clock label
            // under it.
            timeline.Realtime = Child(timeline.transform, "Playhead");
            timeline.RealtimeValue = Label(timeline.Realtime.transform, "Clock");

            // Trace stages counted into the meter and plotted once a second.
            var chart = Child(panels.transform, "StageChart", typeof(GraphChart), typeof(TraceStageStreamControl));
            // The five categories are added to the chart's data source in this order before the
            // stream control is given the chart.
            foreach (var stage in new[] { "Published", "Received", "Processed", "Failed", "Lost" })
                chart.GetComponent<GraphChart>().DataSource.AddCategory(stage);
            chart.GetComponent<TraceStageStreamControl>().Graph = chart.GetComponent<GraphChart>();

            // The view buttons: the grid view and the overhead view.
            if (grid.Camera.GetComponent<CinemachineBrain>() == null) grid.Camera.gameObject.AddComponent<CinemachineBrain>();
            var views = Child(grid.Canvas.transform, "Views", typeof(ViewPortControlsControl)).GetComponent<ViewPortControlsControl>();
            // Both views pass ~0, which has every bit set and so covers every layer. They differ
            // only in the output channel: Default for Grid, Channel01 for Overhead.
            views.ViewPorts = new List<ViewPortControlsControl.ViewPort>
            {
                View(views.transform, "Grid", ~0, OutputChannels.Default),
                View(views.transform, "Overhead", ~0, OutputChannels.Channel01)
            };

            // The trace filter ring: every screen offers the facets of the last hour; the chosen ones are saved per grid.
            var ring = Child(panels.transform, "FilterRing", typeof(ScreenRingControl), typeof(ConsumableFilterRingContentManagerControl))
                .GetComponent<ConsumableFilterRingContentManagerControl>();
            RingKeys(ring.GetComponent<ScreenRingControl>());
            using (Engine.Assets())
                ring.ContentScreen = FilterScreen(grid.Root.GetComponentInChildren<FilterManagerControl>(true));
            Button(grid.Canvas.transform, "Filters", () =>
            {
                // The ring lays its screens out once it is enabled, so they are added on first use.
                if (!ring.Screens.Any())
                {
                    // The Any check means only the first click adds the two screens, so later
                    // clicks add no duplicates. RefreshFilterOptions runs on every click.
                    ring.AddScreen("Stages");
                    ring.AddScreen("Services");
                }
                ring.RefreshFilterOptions();
            });
            Button(grid.Canvas.transform, "ClearFilters", ring.ClearActiveFilters);
            // FilterRingAt is (-20, 0, -12), 20 units along -x from AvatarSpawn at (0, 0, -12).
            ring.transform.position = FilterRingAt;
            // ClearFilters is shown while any trace or log filter is set.
            var monitor = ring.gameObject.AddComponent<ConsumableFilterMonitorControl>();
            monitor.FiltersManager = grid.Root.GetComponentInChildren<FilterManagerControl>(true);
            // Transform.Find searches by name for the ClearFilters button created just above on
            // the canvas. If that Button call moved after this line, Find would return null and
            // gameObject would throw.
            monitor.ObjectsToChangeStateOn.Add(grid.Canvas.transform.Find("ClearFilters").gameObject);
        }

        /// <summary>
        /// Gives the facility prefab a tooltip provider, a Card with four tables, and a rename
        /// panel with its row template, so every facility made from this prefab carries them.
        /// </summary>
        private static void FacilityCard(GameObject facility)
        {
            // The prefab must already carry a GenericFacilityControl; without one, control is null
            // and setting HasTooltip throws.
            var control = facility.GetComponent<GenericFacilityControl>();
            facility.AddComponent<ServiceFacilityToolTipProvider>().Parent = control;
            control.HasTooltip = true;
            var card = Child(facility.transform, "Card");
            Table<FacilityErrorTableDataProvider>(card.transform, "Errors", "Time", "Operation", "Duration");
            Table<FacilityLogTableDataProvider>(card.transform, "Logs", "Time", "Message", "Severity");
            Table<CallingServicesTableDataProvider>(card.transform, "Callers", "Service", "Method", "Status", "Ops", "Idle");
            Table<GenAiCostTableDataProvider>(card.transform, "GenAi", "Model", "In", "Out", "Cost", "Req");

            // The panel's parts sit under PanelRoot, while MarkerGlyph is a direct child of the
            // card, outside the panel.
            var renames = Child(card.transform, "Renames", typeof(RenameSuggestionPanelControl)).GetComponent<RenameSuggestionPanelControl>();
            renames.PanelRoot = Child(renames.transform, "Panel");
            renames.SuggestionsContent = Child(renames.PanelRoot.transform, "Suggestions").transform;
            renames.HistoryHeadingLabel = Label(renames.PanelRoot.transform, "HistoryHeading");
            renames.HistoryContent = Child(renames.PanelRoot.transform, "History").transform;
            renames.StatusLabel = Label(renames.PanelRoot.transform, "Status");
            renames.MarkerGlyph = Child(card.transform, "RenameMarker");
            // The row starts with no parent so its labels and buttons can be filled in first. It
            // is then parented under the rename panel and deactivated, so the template itself
            // never shows, and RowPrefab is handed that inactive object.
            var row = Child(null, "RenameRow", typeof(RenameSuggestionRowControl)).GetComponent<RenameSuggestionRowControl>();
            row.TitleLabel = Label(row.transform, "Title");
            row.BasisLabel = Label(row.transform, "Basis");
            row.WhoWhenLabel = Label(row.transform, "WhoWhen");
            row.StateLabel = Label(row.transform, "State");
            row.YesButton = RowButton(row.transform, "Yes");
            row.NoButton = RowButton(row.transform, "No");
            row.NotSureButton = RowButton(row.transform, "NotSure");
            row.SeparateButton = RowButton(row.transform, "Separate");
            row.TryAgainButton = RowButton(row.transform, "TryAgain");
            row.transform.SetParent(renames.transform, false);
            row.gameObject.SetActive(false);
            renames.RowPrefab = row;
        }

        /// <summary>A table screen: its provider, and the table it draws into with one column per header.</summary>
        private static T Table<T>(Transform parent, string name, params string[] headers) where T : TableDataProviderControl
        {
            // RectTransform gives the table UI layout, and TableControl receives the column list
            // on the next line.
            var go = Child(parent, name, typeof(RectTransform), typeof(TableControl));
            go.GetComponent<TableControl>().Columns = headers.Select(h => new ColumnDefinition { Header = h, Width = 1f }).ToList();
            // The provider is returned so a caller can keep it, though every call in this file
            // ignores the result.
            return go.AddComponent<T>();
        }

        /// <summary>One filter screen: the options to include or remove and the list of active ones.</summary>
        private static GameObject FilterScreen(FilterManagerControl filters)
        {
            // The screen has no parent of its own; the caller assigns it as the ring's
            // ContentScreen.
            var screen = Child(null, "FilterScreen", typeof(PanelContentControl));
            screen.GetComponent<PanelContentControl>().Title = Label(screen.transform, "Title");
            var control = screen.AddComponent<ConsumableFilterControl>();
            control.FiltersManager = filters;
            control.ActiveFilterContent = Label(screen.transform, "Active");
            control.FilterOptionGrid = Child(screen.transform, "Options");
            control.FilterOptionGridSpace = Child(screen.transform, "OptionSpace", typeof(ConsumableFilterOptionGridSpaceControl));
            control.FilterOptionGridSpace.GetComponent<ConsumableFilterOptionGridSpaceControl>().Parent = control;
            // The option grid space starts inactive; the Parent links set here let its pieces
            // reach the filter control.
            control.FilterOptionGridSpace.SetActive(false);
            control.CloseButton = Child(screen.transform, "Close", typeof(ConsumableFilterCloseControl)).GetComponent<ConsumableFilterCloseControl>();
            control.CloseButton.Parent = control;

            // The option is built detached like the screen and handed to FilterOption as a
            // GameObject template, with Include and Remove each linked back to it.
            var option = Child(null, "FilterOption", typeof(ConsumableFilterOptionControl)).GetComponent<ConsumableFilterOptionControl>();
            option.Text = Label(option.transform, "Label");
            option.IncludeButton = Child(option.transform, "Include", typeof(ConsumableFilterOptionIncludeControl)).GetComponent<ConsumableFilterOptionIncludeControl>();
            option.IncludeButton.Parent = option;
            option.RemoveButton = Child(option.transform, "Remove", typeof(ConsumableFilterOptionRemoveControl)).GetComponent<ConsumableFilterOptionRemoveControl>();
            option.RemoveButton.Parent = option;
            // A press on Include or Remove selects it (the pointer events of 019's interactables).
            option.IncludeButton.EnablePointerEvents = option.RemoveButton.EnablePointerEvents = true;
            control.FilterOption = option.gameObject;
            return screen;
        }

        /// <summary>A ring turns back and forth on Shift+comma and Shift+period (its alternate keys).</summary>
        private static void RingKeys(ScreenRingControl ring)
        {
            // Each action is created with one binding and wrapped in an InputActionReference, so
            // the ring gets references rather than bare actions.
            ring.PreviousAction = InputActionReference.Create(new InputAction("Ring previous", binding: "<Keyboard>/comma"));
            ring.NextAction = InputActionReference.Create(new InputAction("Ring next", binding: "<Keyboard>/period"));
        }

        /// <summary>
        /// Builds a button with an Image and a Button and returns a ViewPort that carries it with
        /// its layer mask and output channels; no click listener is added here.
        /// </summary>
        private static ViewPortControlsControl.ViewPort View(Transform parent, string name, int layers, OutputChannels channels)
        {
            var button = Child(parent, name, typeof(RectTransform), typeof(Image), typeof(Button));
            return new ViewPortControlsControl.ViewPort { Name = name, Button = button, Layers = layers, Channels = channels };
        }

        /// <summary>
        /// The created object is not returned, so code that needs it later, such as the
        /// ClearFilters monitor, finds it by name.
        /// </summary>
        private static void Button(Transform parent, string name, UnityEngine.Events.UnityAction onClick)
            => Child(parent, name, typeof(RectTransform), typeof(Button)).GetComponent<Button>().onClick.AddListener(onClick);

        private static Button RowButton(Transform parent, string name) => Child(parent, name, typeof(RectTransform), typeof(Button)).GetComponent<Button>();

        private static MouseToolTipControl Tooltip(Transform canvas, string name)
        {
            // TextMeshProUGUI is the canvas text component; the control reads it back through its
            // TMP_Text base on the next line.
            var tip = Child(canvas, name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(MouseToolTipControl)).GetComponent<MouseToolTipControl>();
            tip.TooltipValue = tip.GetComponent<TMP_Text>();
            tip.UseMousePosition = true;
            return tip;
        }

        /// <summary>
        /// Unlike Tooltip, Label adds TextMeshPro, the world-space text component, even under
        /// canvas parents, and returns it as TMP_Text.
        /// </summary>
        private static TMP_Text Label(Transform parent, string name) => Child(parent, name, typeof(TextMeshPro)).GetComponent<TextMeshPro>();
    }
}
