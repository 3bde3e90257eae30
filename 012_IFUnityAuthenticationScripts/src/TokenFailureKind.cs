/*
 * Failure categories; only Transient gets burst-window deduplication in TokenRenewalPolicy.
 */
namespace IF.Unity.Authentication.Scripts;

public enum TokenFailureKind
{
    Transient,
    Refused,
    InteractionRequired,
    Unknown,
}
