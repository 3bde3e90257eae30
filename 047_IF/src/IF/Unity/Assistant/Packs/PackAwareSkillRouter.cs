using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using IF.AI.Assistant.Skills.Abstractions;

namespace IF.Unity.Assistant.Packs;

/// <summary>
/// Decides skill routing by the active pack: on a turn a pack owns, only the pack's skills
/// and a skill the user names may route; every other turn routes as the inner router
/// decides.
/// </summary>
/// <remarks>
/// The router asks the attributor about every turn, which is what advances its follow-up
/// memory.
/// </remarks>
public sealed class PackAwareSkillRouter : ISkillRouter
{
    private readonly ISkillRouter _inner;
    private readonly PackAttributor _attributor;
    private readonly ILogger _logger;

    public PackAwareSkillRouter(ISkillRouter inner, PackAttributor attributor, ILogger? logger = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _attributor = attributor ?? throw new ArgumentNullException(nameof(attributor));
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task<SkillRoutingDecision?> RouteAsync(
        string prompt,
        SkillRoutingContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // Called before the inner router, and on every turn, so the follow-up memory advances even
        // when the inner router returns nothing.
        var attribution = _attributor.Attribute(prompt);
        _logger.LogInformation(
            "Turn attributed to pack {Pack} (owned={Owned}; {Reason})",
            attribution.Pack?.Manifest.Id ?? "(none)", attribution.Owned, attribution.Reason);

        var decision = await _inner.RouteAsync(prompt, context, cancellationToken).ConfigureAwait(false);

        // A null decision or an unowned turn passes through unchanged; only an owned turn with a
        // decision can be vetoed.
        if (decision == null || !attribution.Owned) return decision;
        // Owned is true only when Routing is non-null, so these null-forgiving operators hold.
        if (Allowed(attribution.Pack!.Routing!, decision) || Names(prompt, decision)) return decision;

        _logger.LogInformation(
            "Skill route vetoed: {SkillId}/{AgentId} (confidence={Confidence:F2}); the turn is " +
            "the {Pack} pack's, so Tessa answers",
            decision.SkillId, decision.AgentId ?? "(orchestrated)", decision.Confidence,
            attribution.Pack.Manifest.Id);
        // Null means no skill routes, so the assistant itself answers.
        return null;
    }

    private static bool Allowed(RoutingOwnership routing, SkillRoutingDecision decision) =>
        routing.AllowedSkillIds.Any(id =>
            string.Equals(id, decision.SkillId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(id, decision.AgentId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A user who names a skill on a grid turn is asking for that skill.
    /// </summary>
    private static bool Names(string? prompt, SkillRoutingDecision decision) =>
        Mentions(prompt, decision.SkillId) || Mentions(prompt, decision.AgentId);

    /// <summary>
    /// Matches on the raw prompt, not the normalised text, and needs a verb such as "use" or "ask"
    /// before the id; a bare mention of the id does not count.
    /// </summary>
    private static bool Mentions(string? prompt, string? id) =>
        !string.IsNullOrWhiteSpace(id) && !string.IsNullOrEmpty(prompt) &&
        System.Text.RegularExpressions.Regex.IsMatch(
            prompt,
            @"\b(use|ask|have|get|with|via|run|call)\s+(the\s+|a\s+)?" +
            System.Text.RegularExpressions.Regex.Escape(id) + @"(?![\w-])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
