/*
 * Responds to the hover, tap, select and unselect callbacks of the InputEnabledMonoBehaviour base.
 * It toggles GameObjects and scripts listed in the Inspector, invokes UnityEvent lists, switches
 * Outlinable outlines on this object and its children, and can push tooltip text to a single
 * MouseToolTipManagerControl. Each override does its own work first and then calls the base
 * method. Hover-off clears the tooltip first and the outline last. Disabling resets hover objects
 * and outlines and runs the unselect actions, and both disabling and destroying clear any tooltip
 * this object set.
 */
using System.Collections.Generic;
using EPOOutline;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.UI.Input.Scripts
{
  public class InteractableControl : InputEnabledMonoBehaviour
  {
    [Header("Enable On Hover")]
    public List<GameObject> ObjectsToEnableOnHover = new List<GameObject>();
    public List<MonoBehaviour> ScriptsToEnableOnHover = new List<MonoBehaviour>();

    [Header("Enable On Select")]
    public List<GameObject> ObjectsToEnableOnSelect = new List<GameObject>();
    public List<MonoBehaviour> ScriptsToEnableOnSelect = new List<MonoBehaviour>();

    [Header("Actions")]
    public List<UnityEvent> ActionsOnHover = new List<UnityEvent>();
    public List<UnityEvent> ActionsOnTap = new List<UnityEvent>();
    public List<UnityEvent> ActionsOnSelect = new List<UnityEvent>();
    public List<UnityEvent> ActionsOnUnselect = new List<UnityEvent>();

    public bool HasTooltip = false;

    /// <summary>
    /// Becomes true once ApplyTooltip(true) has found both a provider and a manager, even if
    /// neither tooltip text turns out to be usable. It lets ApplyTooltip(false) skip clearing the
    /// shared manager when this object never wrote to it.
    /// </summary>
    private bool _tooltipApplied = false;

    [Header("Debugging")]
    public string Notes;

    protected override void Start()
    {
      ApplyOutline(false);
    }

    /// <summary>
    /// GetComponentsInChildren also returns this object's own Outlinable, so that component is set
    /// twice with the same value.
    /// </summary>
    private void ApplyOutline(bool enabled)
    {
      var outlinable = this.GetComponent<Outlinable>();

      if (outlinable)
        outlinable.enabled = enabled;

      foreach (var o in this.GetComponentsInChildren<Outlinable>())
        o.enabled = enabled;
    }

    private void ApplyTooltip(bool enabled)
    {
      if (enabled)
      {
        var provider = this.GetComponent<MouseToolTipProviderControl>() ?? this.GetComponentInParent<MouseToolTipProviderControl>();
        if (provider == null)
        {
          Debug.LogWarning("No tooltip provider");
          return;
        }

        var tooltipManager = GetTooltipManager();
        if (tooltipManager == null)
        {
          return;
        }

        // Mark tooltip application in effect
        _tooltipApplied = true;

        // A non-blank detailed tooltip wins over the simple one. For example, detailed text "" and
        // simple text "Open" falls through and shows "Open"; if both are blank, nothing is set.
        if (provider.HasDetailedToolTip)
        {
          var tooltip = provider.GetDetailedToolTip();
          if (!string.IsNullOrWhiteSpace(tooltip))
          {
            tooltipManager.SetDetailedTooltip(tooltip);
            return;
          }
        }
        if (provider.HasSimpleToolTip)
        {
          var tooltip = provider.GetSimpleToolTip();
          if (!string.IsNullOrWhiteSpace(tooltip))
          {
            tooltipManager.SetSimpleTooltip(tooltip);
            return;
          }
        }
      }
      else
      {
        // Clears only after an earlier ApplyTooltip(true) marked the tooltip applied. The flag is
        // reset before the manager lookup, so repeated calls from OnHoverOff, OnDisable and
        // OnDestroy clear at most once.
        if (!_tooltipApplied)
          return;

        // Mark tooltip removal in effect
        _tooltipApplied = false;

        var tooltipManager = GetTooltipManager();
        if (tooltipManager == null)
        {
          return;
        }

        tooltipManager.ClearSimpleTooltip();
        tooltipManager.ClearDetailedTooltip();
      }
    }

    protected override void OnDestroy()
    {
      ApplyTooltip(false);
      base.OnDestroy();
    }

    private MouseToolTipManagerControl GetTooltipManager()
    {
      // A null result makes ApplyTooltip return without touching the tooltip.
      return this.GetSingleInstanceComponent<MouseToolTipManagerControl>(false, false);
    }

    public override void OnHover()
    {
      ApplyOutline(true);

      ObjectsToEnableOnHover.ForEach(o => o.SetActive(true));
      ScriptsToEnableOnHover.ForEach(o => o.enabled = true);

      ActionsOnHover.ForEach(o => o.Invoke());

      if (HasTooltip)
      {
        ApplyTooltip(true);
      }

      base.OnHover();
    }

    public override void OnHoverOff()
    {
      if (HasTooltip)
      {
        ApplyTooltip(false);
      }

      ObjectsToEnableOnHover.ForEach(o => o.SetActive(false));
      ScriptsToEnableOnHover.ForEach(o => o.enabled = false);

      ApplyOutline(false);

      base.OnHoverOff();
    }

    public override void OnTap()
    {
      ActionsOnTap.ForEach(o => o.Invoke());

      base.OnTap();
    }

    public override void OnSelect()
    {
      ObjectsToEnableOnSelect.ForEach(o => o.SetActive(true));
      ScriptsToEnableOnSelect.ForEach(o => o.enabled = true);

      ActionsOnSelect.ForEach(o => o.Invoke());

      base.OnSelect();
    }

    public override void OnUnselect()
    {
      ObjectsToEnableOnSelect.ForEach(o => o.SetActive(false));
      ScriptsToEnableOnSelect.ForEach(o => o.enabled = false);

      ActionsOnUnselect.ForEach(o => o.Invoke());

      base.OnUnselect();
    }

    /// <summary>
    /// Runs whenever the component is disabled, so the unselect actions fire even if OnSelect was
    /// never called; the select-enabled objects and scripts are not changed here.
    /// </summary>
    protected override void OnDisable()
    {
      ApplyTooltip(false);

      ObjectsToEnableOnHover.ForEach(o => o.SetActive(false));
      ScriptsToEnableOnHover.ForEach(o => o.enabled = false);

      // Safety - ensure the OnUnselect action is applied to ensure it's not lingering
      ActionsOnUnselect.ForEach(o => o.Invoke());

      ApplyOutline(false);

      base.OnDisable();
    }
  }
}
