using System;
using System.Collections.Generic;
using System.Globalization;
using IF.Api.Http.Abstractions;
using IF.APM.App.Http.Api.Client;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// The words the rename panel puts to the person, and what an
    /// answer looks like on screen.
    /// </summary>
    public static class RenameTemporaryWords
    {
        public const string Yes = "Yes, same service";

        public const string No = "No, different services";

        public const string NotSure = "Not sure, leave it";

        public const string Saving = "Saving...";

        public const string LeftOpen = "Left open. Anyone on this grid can still decide.";

        public const string SeparateThemAgain = "Separate them again";

        public const string HistoryHeading = "Decided renames";

        public const string MarkerTooltip = "Rename to decide";

        public const string NotSaved = "Your answer didn't go through.";

        public const string TryAgain = "Try again";

        public const string CouldNotRefresh =
            "Couldn't refresh. You're seeing what loaded last. Check back in a moment.";

        /// <summary>
        /// The plain form of <see cref="NotSaved"/>, for a refusal the
        /// panel has no sentence of its own for.
        /// </summary>
        public const string NotSavedPlain = "Your answer wasn't saved.";

        /// <summary>
        /// "checkout went quiet as checkout-v2 started. Same service?",
        /// with the grid's grouping prefix stripped off.
        /// </summary>
        public static string Question(RulingProposalViewModel p)
        {
            // A missing id reads as "this service" on either side.
            return Name(p?.FromNodeId) + " went quiet as " + Name(p?.ToNodeId) + " started. Same service?";
        }

        /// <summary>
        /// The provenance line: who suggested the rename, and when.
        /// </summary>
        public static string SuggestedBy(RulingProposalViewModel p)
        {
            var when = Time(p?.ProposedAt);
            var name = p?.ProposedBy?.DisplayName;
            // A detector or an actor is named in fixed words; any other kind falls back to the
            // proposer's display name when it has one.
            switch (p?.PrincipalKind)
            {
                case "detector":
                    return "Suggested by RalviTor, " + when;

                case "actor" when !string.IsNullOrEmpty(name):
                    return "Proposed by Tessa for " + name + ", " + when;

                case "actor":
                    return "Proposed by Tessa, " + when;

                default:
                    return string.IsNullOrEmpty(name)
                        ? "Suggested, " + when
                        : "Suggested by " + name + ", " + when;
            }
        }

        /// <summary>
        /// A decided rename, in the person's words: what was decided, by
        /// whom and when. Empty for a history kind this build does not know.
        /// </summary>
        public static string Decided(RenameHistoryEntryViewModel e)
        {
            var fromName = Name(e?.FromNodeId);
            var toName = Name(e?.ToNodeId);
            // A blank or whitespace-only name reads as "someone not named"; any other name is
            // trimmed.
            var by = string.IsNullOrWhiteSpace(e?.By?.DisplayName)
                ? "someone not named"
                : e.By.DisplayName.Trim();
            var when = Time(e?.At);

            switch (e?.HistoryKind)
            {
                case "recorded":
                    return "Recorded: " + fromName + " and " + toName + " are one service. Confirmed by " + by + ", " + when + ".";

                case "keptApart":
                    return "Kept apart: " + fromName + " and " + toName + " are different services. By " + by + ", " + when + ".";

                case "separatedAgain":
                    return "Separated again: " + fromName + " and " + toName + " are two services. By " + by + ", " + when + ".";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// What to tell the person when a decision failed.
        /// </summary>
        /// <remarks>
        /// A failure that may be temporary (no answer from the server, or
        /// a server error) gets <see cref="NotSaved"/>. A refusal whose
        /// problem detail carries a recognised code gets that code's
        /// sentence; any other refusal gets <see cref="NotSavedPlain"/>.
        /// </remarks>
        public static string ForFailure(Exception failure, string fromNodeId)
        {
            // Checked first, so a 5xx or a failure with no API answer gets the try-again wording
            // even when it carries a code.
            if (OffersTryAgain(failure))
            {
                return NotSaved;
            }

            var problem = ApiExceptionOf(failure) is ApiException<ProblemDetails> unveiled
                ? unveiled.Result
                : null;
            // The code is compared as its string form with ordinal matching, so a different case
            // gets the plain sentence.
            if (problem?.AdditionalProperties != null &&
                problem.AdditionalProperties.TryGetValue("code", out var code) &&
                code != null && WordsByCode.TryGetValue(code.ToString(), out var words))
            {
                // Only RENAME_CONFLICT uses the name; the other sentences ignore it.
                return words(Name(fromNodeId));
            }

            return NotSavedPlain;
        }

        /// <summary>
        /// The refusal codes the grid checks, and the sentence for each.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string>> WordsByCode =
            new Dictionary<string, Func<string, string>>(StringComparer.Ordinal)
            {
                ["INTERACTIVE_SIGN_IN_REQUIRED"] =
                    _ => "Your answer wasn't saved. Sign in as yourself to answer.",
                ["ASSISTANT_NOT_PERMITTED"] =
                    _ => "Tessa and other tools can suggest this, but only a person can decide it. Answer it yourself.",
                ["RENAME_NOT_CONFIRMED"] =
                    _ => "These services were never confirmed as one, so there is nothing to separate. Check Decided renames for what was decided.",
                ["PROPOSAL_NOT_OPEN"] =
                    _ => "This suggestion has already been decided. See it under Decided renames.",
                ["RENAME_CONFLICT"] =
                    oldName => "This would clash with a confirmed rename involving " + oldName + ". Check Decided renames to see which one.",
                ["RATE_LIMITED"] =
                    _ => "Too many tries in a short time. Wait a moment, then try again.",
            };

        /// <summary>
        /// Whether a failure may be temporary and is worth trying again:
        /// no API answer behind it at all, or a server error (5xx).
        /// </summary>
        public static bool OffersTryAgain(Exception failure)
        {
            ApiException unveiled = ApiExceptionOf(failure);
            // Anything without an ApiException, a timeout for example, counts as temporary.
            return unveiled == null || unveiled.StatusCode >= 500;
        }

        /// <summary>
        /// The ApiException behind this failure, or null when there is
        /// none, unwrapping single-item aggregates and inner exceptions.
        /// </summary>
        private static ApiException ApiExceptionOf(Exception ex)
        {
            // Caps the walk down the inner exceptions at 16 links.
            const int maxDepth = 16;
            for (var depth = 0; ex != null && depth < maxDepth; depth++)
            {
                if (ex is ApiException api)
                {
                    return api;
                }

                // An aggregate with more than one inner exception is not split; the walk goes on
                // through its InnerException instead.
                ex = ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1
                    ? aggregate.InnerExceptions[0]
                    : ex.InnerException;
            }

            return null;
        }

        /// <summary>
        /// The problem detail's title when there is one with text in
        /// it, for the console's log line; never shown in the panel.
        /// </summary>
        public static string ProblemTitle(Exception failure)
        {
            var problem = ApiExceptionOf(failure) is ApiException<ProblemDetails> unveiled
                ? unveiled.Result
                : null;
            return string.IsNullOrWhiteSpace(problem?.Title) ? null : problem.Title;
        }

        /// <summary>
        /// The node's display name, without the grid's grouping prefix.
        /// </summary>
        public static string Name(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                return "this service";
            }

            var separator = nodeId.IndexOf(':');
            // Only the text after the first ':' is kept, and only when both sides are non-empty;
            // "grp:checkout" gives "checkout", while ":x" and "x:" stay as they are.
            return separator > 0 && separator < nodeId.Length - 1
                ? nodeId.Substring(separator + 1)
                : nodeId;
        }

        /// <summary>
        /// When it happened, readable and panel-sized, in local terms.
        /// </summary>
        public static string Time(DateTimeOffset? at)
        {
            return at.HasValue
                ? at.Value.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture)
                : "just now";
        }
    }
}
