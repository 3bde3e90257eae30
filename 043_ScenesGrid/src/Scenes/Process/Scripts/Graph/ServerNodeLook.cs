using System;
using IF.Unity.Diagnostics.Scripts.Layout;
using JetBrains.Annotations;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Inputs:
    /// - the per-node state a pass resolved (<see cref="ServerStatePresentation"/>), plus the
    ///   diagnosis that belongs to the state it resolved.
    ///
    /// Guarantees:
    /// - the two diagnoses are state-typed (<see cref="LayoutPhantomReason"/> /
    ///   <see cref="LayoutIndeterminateReason"/>);
    /// - equality is field-wise, so an unchanged node never retints and a node that keeps its state
    ///   but gains a diagnosis does.
    /// </summary>
    [PublicAPI]
    public readonly struct ServerNodeLook : IEquatable<ServerNodeLook>
    {
        public readonly ServerStatePresentation Presentation;

        public readonly LayoutPhantomReason? PhantomReason;

        public readonly LayoutIndeterminateReason? IndeterminateReason;

        public ServerNodeLook(
            ServerStatePresentation presentation,
            LayoutPhantomReason? phantomReason = null,
            LayoutIndeterminateReason? indeterminateReason = null)
        {
            Presentation = presentation;
            PhantomReason = phantomReason;
            IndeterminateReason = indeterminateReason;
        }

        // The state a facility holds before any point of its grid has been applied.
        public static readonly ServerNodeLook NoStateYet =
            new(ServerStatePresentation.NoStateYet, null, null);

        public bool Equals(ServerNodeLook other)
        {
            // The comparison uses lifted nullable equality, so a missing reason differs from any
            // present reason, including the enum's zero value.
            return Presentation == other.Presentation
                   && PhantomReason == other.PhantomReason
                   && IndeterminateReason == other.IndeterminateReason;
        }

        public override bool Equals(object obj) => obj is ServerNodeLook other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Adding 1 to each present reason keeps a null reason, which hashes as 0, distinct
                // from a reason whose enum value is 0.
                return (int)Presentation * 397
                       ^ (PhantomReason.HasValue ? (int)PhantomReason.Value + 1 : 0) * 31
                       ^ (IndeterminateReason.HasValue ? (int)IndeterminateReason.Value + 1 : 0);
            }
        }

        public override string ToString()
        {
            // A phantom reason takes precedence. When both reasons are set, only the phantom
            // reason is shown.
            if (PhantomReason.HasValue)
            {
                return $"{Presentation}/{PhantomReason}";
            }

            return IndeterminateReason.HasValue
                ? $"{Presentation}/{IndeterminateReason}"
                : Presentation.ToString();
        }
    }
}
