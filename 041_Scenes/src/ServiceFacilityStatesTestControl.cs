using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;

/// <summary>
/// Test harness for ServiceFacilityControl in the three states the Service
/// facility is expected to model: phantom (placeholder), uninstrumented
/// (real hardware, no metrics yet), and instrumented (live metrics).
/// Attach to a Service prefab and pick a state from the Inspector.
/// </summary>
[RequireComponent(typeof(ServiceFacilityControl))]
[DisallowMultipleComponent]
public sealed class ServiceFacilityStatesTestControl : MonoBehaviour
{
    /// <summary>Three facility states the test harness can force.</summary>
    public enum FacilityState
    {
        /// <summary>Phantom placeholder (IsInstrumented=false, marked as phantom).</summary>
        Phantom,
        /// <summary>Real uninstrumented hardware (IsInstrumented=false, Tags identify service).</summary>
        Uninstrumented,
        /// <summary>Instrumented facility with live metrics (IsInstrumented=true, Tags identify service).</summary>
        Instrumented,
    }

    /// <summary>Phantom flavors the harness can emit when InitialState=Phantom.</summary>
    public enum PhantomKind
    {
        /// <summary>No consumer: phantom tags include "no-consumer".</summary>
        NoConsumer,
        /// <summary>No server: phantom tags include "no-server".</summary>
        NoServer,
        /// <summary>Missing parent: phantom tags include "missing-parent".</summary>
        MissingParent,
    }

    [Header("Initial State")]
    [Tooltip("Which of the three states this facility starts in.")]
    [SerializeField]
    private FacilityState initialState;

    [Header("Phantom Options (used when InitialState = Phantom)")]
    [Tooltip("Phantom flavor written into Tags.")]
    [SerializeField]
    private PhantomKind phantomKind;

    [Tooltip("Identity stamped as the last tag (e.g. \"orders.queue\" for no-consumer, \"api.example.com\" for no-server). If empty, the GameObject name is used.")]
    [SerializeField]
    private string phantomKey = "";

    [Header("Service Options (used when InitialState = Uninstrumented or Instrumented)")]
    [Tooltip("Tags written when initialState is Uninstrumented or Instrumented. First tag conventionally is the service name. If empty, the GameObject name is used as the sole tag.")]
    [SerializeField]
    private string[] serviceTags = new string[0];

    /// <summary>
    /// Runs once on Start, so changing initialState during Play has no effect until the next run.
    /// </summary>
    private void Start()
    {
        var ctrl = GetComponent<ServiceFacilityControl>();
        if (ctrl == null)
        {
            return;
        }
        // An enum value outside the three cases leaves the facility untouched.
        switch (initialState)
        {
            case FacilityState.Phantom:
                ApplyPhantom(ctrl);
                break;
            case FacilityState.Uninstrumented:
                ApplyUninstrumented(ctrl);
                break;
            case FacilityState.Instrumented:
                ApplyInstrumented(ctrl);
                break;
        }
    }

    private void ApplyPhantom(ServiceFacilityControl ctrl)
    {
        string kindTag;
        switch (phantomKind)
        {
            case PhantomKind.NoServer:
                kindTag = "no-server";
                break;
            case PhantomKind.MissingParent:
                kindTag = "missing-parent";
                break;
            // Any value other than NoServer or MissingParent, including NoConsumer, yields
            // "no-consumer".
            default:
                kindTag = "no-consumer";
                break;
        }
        // A blank or whitespace-only key falls back to the GameObject name, so the identity tag is
        // never empty.
        string key = string.IsNullOrWhiteSpace(phantomKey) ? gameObject.name : phantomKey;
        // Phantoms are always uninstrumented, so this is cleared before marking.
        ctrl.IsInstrumented = false;
        // Tag order is key, "phantom", then the kind tag.
        ctrl.MarkAsPhantom(new[] { key, "phantom", kindTag });
    }

    private void ApplyUninstrumented(ServiceFacilityControl ctrl)
    {
        ctrl.IsInstrumented = false;
        ctrl.Tags = ResolveServiceTags();
    }

    private void ApplyInstrumented(ServiceFacilityControl ctrl)
    {
        ctrl.IsInstrumented = true;
        ctrl.Tags = ResolveServiceTags();
    }

    private string[] ResolveServiceTags()
    {
        // The inspector array is handed over as is rather than copied; a null or empty array
        // becomes a single tag holding the GameObject name.
        return serviceTags != null && serviceTags.Length > 0
            ? serviceTags
            : new[] { gameObject.name };
    }
}
