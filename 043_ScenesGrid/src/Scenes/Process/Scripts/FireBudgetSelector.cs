using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts;

/// <summary>
/// One phantom's claim on being rendered this frame: whether it needs a live particle system at all, whether
/// the camera can see it, how far the camera is, and whether it is already burning.
/// </summary>
public readonly struct FireCandidate
{
    public FireCandidate(bool wantsFire, bool isOnScreen, float distanceSquared, bool isBurning)
    {
        WantsFire = wantsFire;
        IsOnScreen = isOnScreen;
        DistanceSquared = distanceSquared;
        IsBurning = isBurning;
    }

    public bool WantsFire { get; }
    public bool IsOnScreen { get; }
    public float DistanceSquared { get; }
    public bool IsBurning { get; }
}

/// <summary>
/// Which coloured phantoms are allowed the one live fire effect each at the same time.
/// </summary>
/// <remarks>
/// <para>
/// On-screen phantoms rank above off-screen ones, and nearer ones above farther ones, so the budget goes to
/// the phantoms under the camera rather than to whichever happen to be enumerated first.
/// </para>
/// <para>
/// Selection is per frame rather than per instance, so a phantom that wanted fire but lost the grant takes it
/// the moment a better one lets go.
/// </para>
/// <para>
/// While the frame rate is too low, no fire is granted at all; see <see cref="UpdateFrameRateGate"/>.
/// </para>
/// </remarks>
public sealed class FireBudgetSelector
{
    private bool _suppressedForFrameRate;
    private float _suppressedAt;

    /// <summary>
    /// Zero or less turns all fire off.
    /// </summary>
    public int MaxBurning { get; set; } = 3;

    /// <summary>Below this rate the gate closes.</summary>
    public float MinFps { get; set; } = 45.0f;

    /// <summary>
    /// How far above <see cref="MinFps"/> the rate needs to be before the gate opens again. A band rather than
    /// a line at the floor, so the gate does not flip back the instant the estimate crosses the floor.
    /// </summary>
    public float ResumeFpsMargin { get; set; } = 10.0f;

    /// <summary>
    /// The shortest time in seconds the gate stays closed before it may open again.
    /// </summary>
    public float MinSecondsSuppressed { get; set; } = 10.0f;

    /// <summary>
    /// Burning phantoms are pulled in as if closer than they are, so the one leaving the frame edge does not
    /// hand its slot to a background one underneath. Applied to this selection's own ordering, never to the
    /// distance the scene measures with.
    /// </summary>
    public float BurningDistanceFactor { get; set; } = 0.8f;

    /// <summary>
    /// True while the gate is closed because of the frame rate.
    /// </summary>
    public bool IsSuppressedForFrameRate => _suppressedForFrameRate;

    /// <summary>
    /// Decides whether fire is allowed for a frame, given the current frame rate. Two states rather than one
    /// threshold, so the gate does not flicker around a single line.
    /// </summary>
    /// <param name="fps">the rate to judge</param>
    /// <param name="now">a monotonic time in seconds</param>
    public bool UpdateFrameRateGate(float fps, float now)
    {
        if (!_suppressedForFrameRate)
        {
            // The gate closes as soon as the rate falls below the floor, and the closing time is
            // kept for the minimum hold.
            if (fps < MinFps)
            {
                _suppressedForFrameRate = true;
                _suppressedAt = now;
            }
        }
        else if (fps >= MinFps + ResumeFpsMargin && now - _suppressedAt >= MinSecondsSuppressed)
        {
            _suppressedForFrameRate = false;
        }

        return !_suppressedForFrameRate;
    }

    /// <summary>
    /// Chooses, in place, which candidates have fire this frame.
    /// </summary>
    /// <param name="candidates">every enabled phantom, every frame</param>
    /// <param name="fireAllowed">whether any fire may be granted this frame</param>
    /// <param name="granted">one slot per candidate, overwritten wholesale</param>
    /// <returns>how many phantoms were granted</returns>
    public int Select(IReadOnlyList<FireCandidate> candidates, bool fireAllowed, bool[] granted)
    {
        if (candidates == null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        if (granted == null || granted.Length < candidates.Count)
        {
            throw new ArgumentException("The grant buffer must hold one slot per candidate.", nameof(granted));
        }

        // Only the first Count slots are cleared and used; any slots beyond that are left as they
        // were.
        Array.Clear(granted, 0, candidates.Count);

        if (!fireAllowed || MaxBurning <= 0)
        {
            return 0;
        }

        var selected = 0;
        // A repeated pick of the best remaining candidate: about MaxBurning times the candidate
        // count steps, with no sorting and no allocation.
        while (selected < MaxBurning)
        {
            // First strictly-better rather than last, so ties keep the lower index.
            var best = -1;
            for (var i = 0; i < candidates.Count; i++)
            {
                if (granted[i] || !candidates[i].WantsFire)
                {
                    continue;
                }

                if (best < 0 || RanksAbove(candidates[i], candidates[best]))
                {
                    best = i;
                }
            }

            if (best < 0)
            {
                break;
            }

            granted[best] = true;
            selected++;
        }

        return selected;
    }

    private bool RanksAbove(in FireCandidate a, in FireCandidate b)
    {
        if (a.IsOnScreen != b.IsOnScreen)
        {
            // Being on screen outranks any distance.
            return a.IsOnScreen;
        }

        return EffectiveDistanceSquared(in a) < EffectiveDistanceSquared(in b);
    }

    private float EffectiveDistanceSquared(in FireCandidate candidate)
    {
        // With the default factor of 0.8, a burning candidate at squared distance 100 ranks as 80,
        // so it beats a new candidate at 90.
        return candidate.IsBurning ? candidate.DistanceSquared * BurningDistanceFactor : candidate.DistanceSquared;
    }
}
