using System;
using IF.Api.Http.Abstractions;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Pure mapping from an Enter failure to the login screen's refusal copy. A 403 or 404
    /// on Enter means the server refused the grid for this account; a 401 means the bearer
    /// expired. Login maps those to dedicated sentences and routes back to the matching
    /// screen. Anything else gets no refusal copy; the caller falls through to its existing
    /// handling.
    /// </summary>
    public static class EnterRefusal
    {
        /// <summary>The grid-picker refusal sentence.</summary>
        public const string NoAccessSentence = "This grid is no longer available to you.";

        /// <summary>The 401 sentence; login routes to SignIn.</summary>
        public const string SignInExpiredSentence = "Your sign-in has expired. Sign in again to open this grid.";

        /// <summary>
        /// Classifies an Enter failure by the api status it carries, or
        /// <see cref="EnterRefusalKind.None"/> when it is not an access refusal.
        /// </summary>
        public static EnterRefusalKind Classify(Exception error)
        {
            // A failure with no api status in its chain classifies as None.
            var status = StatusOf(error);
            return status.HasValue ? KindOf(status.Value) : EnterRefusalKind.None;
        }

        /// <summary>True when the failure is an access refusal (<see cref="Classify"/> names one).</summary>
        public static bool IsAccessDenied(Exception error)
        {
            return Classify(error) != EnterRefusalKind.None;
        }

        /// <summary>
        /// The api status on the failure: the nearest ApiException walking the inner
        /// exception chain, including inside an AggregateException, or null when no status
        /// is present.
        /// </summary>
        public static int? StatusOf(Exception error)
        {
            // Walks outward-in, and the first ApiException found wins.
            for (var current = error; current != null; current = current.InnerException)
            {
                // Each inner exception is searched in order, and the first one that yields a
                // status wins.
                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                    {
                        var found = StatusOf(inner);
                        if (found.HasValue) return found;
                    }
                    // An aggregate ends the walk, since its own InnerException is its first inner,
                    // already searched.
                    return null;
                }
                if (current is ApiException api) return api.StatusCode;
            }

            return null;
        }

        /// <summary>
        /// Only 401, 403 and 404 map to a refusal. Every other status, including other 4xx, gives
        /// None.
        /// </summary>
        public static EnterRefusalKind KindOf(int statusCode)
        {
            return statusCode switch
            {
                401 => EnterRefusalKind.SignInExpired, // token expired
                403 or 404 => EnterRefusalKind.NoAccess, // grid refused or not found
                _ => EnterRefusalKind.None
            };
        }

        /// <summary>
        /// Where login lands after refusing this Enter:
        /// 401 routes to SignIn EXCEPT on a replay, which stays silent;
        /// a refused grid routes to the grid-picker. None when no routing applies.
        /// </summary>
        public static EnterRefusalNextScreen NextScreenFor(EnterRefusalKind kind, bool replay)
        {
            switch (kind)
            {
                case EnterRefusalKind.SignInExpired:
                    // A replayed Enter that gets a 401 routes nowhere, though SentenceFor still
                    // returns the sign-in sentence for that kind.
                    return replay ? EnterRefusalNextScreen.None : EnterRefusalNextScreen.SignIn;
                case EnterRefusalKind.NoAccess:
                    return EnterRefusalNextScreen.GridPicker;
                default:
                    return EnterRefusalNextScreen.None;
            }
        }

        public static string SentenceFor(EnterRefusalKind kind)
        {
            switch (kind)
            {
                case EnterRefusalKind.SignInExpired:
                    return SignInExpiredSentence;
                case EnterRefusalKind.NoAccess:
                    return NoAccessSentence;
                default:
                    // Null for None tells the caller to fall through to its own handling.
                    return null;
            }
        }
    }
}
