using System;

namespace IF.APM.Identity;

/// <summary>
/// A proposed rename: the same logical service fact now known under another identity.
///
/// <para>
/// A proposal, not a claim the grid already holds it: a pair only becomes what the name carries
/// once the stronger evidence described on <see cref="RenameEvidence"/> arrives. Which of the two
/// is canonical — and so who holds the claim — is the resolver's decision, not this type's.
/// </para>
/// </summary>
public sealed class RenamePair
{
    /// <summary>Both identities are taken at service grain.</summary>
    public RenamePair(ServiceIdentity from, ServiceIdentity to)
    {
        // Collapsed to service grain so that instances of one service never form a pair.
        From = (from ?? throw new ArgumentNullException(nameof(from))).ForService();
        To = (to ?? throw new ArgumentNullException(nameof(to))).ForService();
    }

    /// <summary>The identity that terminated.</summary>
    public ServiceIdentity From { get; }

    /// <summary>The identity that first appeared at the address.</summary>
    public ServiceIdentity To { get; }
}
