using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IF.Unity.Assistant.Packs;

/// <summary>One turn's attribution. <see cref="Pack"/> null and <see cref="Owned"/> false means
/// nobody owns the turn and every pack-less mechanism applies, which is the default;
/// <see cref="Reason"/> is a one-line account a log line and a test both read, and
/// <see cref="Matched"/> is the vocabulary the decision was made on.</summary>
public sealed class PackAttribution
{
    /// <summary>
    /// Null reason and null matched are normalised here, so readers never need a null check on
    /// either.
    /// </summary>
    public PackAttribution(IDomainPack? pack, bool owned, string reason, IReadOnlyList<string> matched)
    {
        Pack = pack;
        Owned = owned;
        Reason = reason ?? string.Empty;
        Matched = matched ?? Array.Empty<string>();
    }

    public IDomainPack? Pack { get; }

    /// <summary>Whether routing is switched. True only for a pack that declares it and only when
    /// no yield keyword is on the turn.</summary>
    public bool Owned { get; }

    public string Reason { get; }

    /// <summary>The pack's own keywords that the prompt actually carried (not the whole vocabulary).
    /// Empty for a turn the pack holds without a keyword of its own, such as a short follow-up.</summary>
    public IReadOnlyList<string> Matched { get; }

    /// <summary>The attribution of every pack-less turn. <see cref="Matched"/> is the empty array,
    /// not null: this object is a singleton, so a null default would be a trap for the first
    /// caller to iterate without checking.</summary>
    public static readonly PackAttribution None =
        new(null, false, "no pack keyword", Array.Empty<string>());
}

/// <summary>
/// Decides, for one user turn, which (if any) pack the turn belongs to, from the keyword lists on
/// the <i>active pack manifests</i> rather than from anything hard-coded.
/// </summary>
/// <remarks>
/// <para>
/// A turn with no keyword from any pack, no active pack to follow up and no home pack to point
/// at is attributed to nobody, which is what makes pack-less operation the default.
/// </para>
/// <para>
/// Tie-retains: where two packs carry EQUALLY many keywords on a turn, the pack holding the
/// user's most recent turn wins; without such a pack the tie is owned by nobody.
/// </para>
/// </remarks>
public sealed class PackAttributor
{
    /// <summary>A turn counts as a follow-up only when it is this short. This is the
    /// "no-keyword follow-up stays with the active pack" rule.</summary>
    public const int FollowUpMaxWords = 12;

    private readonly IReadOnlyList<IDomainPack> _packs;
    private readonly Dictionary<string, Regex[]> _keywords;
    private readonly Dictionary<string, Regex[]> _yields;
    private IDomainPack? _previous;
    private readonly IDomainPack? _home;
    private readonly object _gate = new();

    /// <summary>
    /// When the app has a home pack, a turn that points at where the user stands ("this",
    /// "here", "it") belongs to it even when no keyword names it. Without a home pack the field
    /// is null and that rule does not apply.
    /// </summary>
    public PackAttributor(IReadOnlyList<IDomainPack> packs, string? homePackId = null)
    {
        // The home pack must be one of the active packs; an unknown id fails at construction
        // rather than silently disabling the pronoun rule.
        _packs = packs ?? throw new ArgumentNullException(nameof(packs));
        _home = homePackId == null
            ? null
            : packs.FirstOrDefault(p => p.Manifest.Id == homePackId)
              ?? throw new ArgumentException(
                  $"No active pack has the id '{homePackId}'.", nameof(homePackId));
        // ToDictionary throws on duplicate manifest ids, so the pack list must hold unique ids.
        _keywords = packs.ToDictionary(p => p.Manifest.Id, p => Compile(p.Manifest.Card.Keywords));
        // A pack without routing gets an empty yield list, so it can never yield.
        _yields = packs.ToDictionary(p => p.Manifest.Id, p => Compile(p.Routing?.YieldKeywords));
    }

    /// <summary>The pack the last attributed turn ran under, or null after a pack-less turn or a
    /// <see cref="Reset"/>.</summary>
    public IDomainPack? Current
    {
        // Read under the same lock as Attribute, so a caller never sees a half-updated follow-up
        // state.
        get { lock (_gate) return _previous; }
    }

    /// <summary>Clears the follow-up memory, for a conversation switch: "stays with the active
    /// pack" is about the turns of one conversation, and a new conversation starts where a
    /// fresh install starts.</summary>
    public void Reset()
    {
        lock (_gate) _previous = null;
    }

    /// <summary>
    /// Attributes one user turn.
    /// </summary>
    public PackAttribution Attribute(string prompt)
    {
        // Normalised outside the lock; it touches no shared state.
        var text = Normalise(prompt);

        lock (_gate)
        {
            IDomainPack? pack = null;
            List<string>? matched = null;
            var tied = new List<IDomainPack>();

            foreach (var p in _packs)
            {
                var hits = Matches(_keywords[p.Manifest.Id], text);
                if (hits.Count == 0) continue;

                // A strictly higher count resets the tie list; an equal count only joins it. For
                // example hits of 2, 3, 3 leave the second and third packs tied on 3.
                if (pack == null || hits.Count > matched!.Count)
                {
                    pack = p; matched = hits; tied.Clear(); tied.Add(p);
                }
                else if (hits.Count == matched!.Count)
                {
                    tied.Add(p);
                }
            }

            string reason;
            if (pack != null)
            {
                if (tied.Count > 1)
                {
                    // With no previous pack, or a previous pack outside the tie, nobody owns the
                    // turn, and _previous is left as it was rather than cleared.
                    if (_previous == null || !tied.Contains(_previous))
                        return new PackAttribution(null, false,
                            "tie between " + string.Join(", ", tied.Select(t => t.Manifest.Id)) +
                            "; no pack owns it", matched!);
                    pack = _previous;                               // retained
                    // Recomputed because matched still holds the hits of the first pack to reach
                    // the top count, not the retained pack's.
                    matched = Matches(_keywords[pack.Manifest.Id], text);
                }
                reason = "keywords: " + string.Join(", ", matched!);
            }
            else if (_previous != null && WordCount(text) <= FollowUpMaxWords)
            {
                // Only reached when no pack has a keyword: a turn of up to 12 whitespace-separated
                // words stays with the previous pack; 13 or more falls through to the home-pack
                // and topic-change checks.
                pack = _previous;                                   // short follow-up stays put
                matched = new List<string>();
                reason = "short follow-up to a " + pack.Manifest.Id + " turn";
            }
            else if (_home != null && Deictic.IsMatch(text))
            {
                // A pronoun turn is an address, not a topic, and it is only meaningful
                // somewhere, so once the user is where the app lives it belongs there.
                pack = _home;
                // No keyword of the pack was on the turn, so Matched stays empty.
                matched = new List<string>();
                reason = "points at where the user stands (" +
                    Deictic.Match(text).Value.ToLowerInvariant() + ") in the " +
                    pack.Manifest.Id + " place";
            }
            else
            {
                // A real, keyword-less topic change clears the follow-up memory.
                _previous = null;
                return PackAttribution.None;
            }

            // Every owned outcome, including a retained tie, a follow-up and a home-pack turn,
            // becomes the next turn's follow-up target.
            _previous = pack;

            // A request carrying one of the pack's yield words is left with its skill:
            // the turn stays the pack's, but routing is not switched.
            var yielding = Matches(_yields[pack.Manifest.Id], text);
            var veto = pack.Routing != null && pack.Routing.VetoOtherSkillsOnOwnedTurns;
            if (yielding.Count > 0)
                reason += "; yields to: " + string.Join(", ", yielding);
            // Owned needs both the pack's veto flag and no yield word; the pack still counts as
            // current either way.
            return new PackAttribution(pack, veto && yielding.Count == 0, reason, matched!);
        }
    }

    /// <summary>
    /// NFKC normalisation with format characters (category Cf) removed and typographic single
    /// quotes folded to the ASCII apostrophe, so an invisible character or a curly apostrophe
    /// cannot hide a keyword.
    /// </summary>
    internal static string Normalise(string? prompt)
    {
        // Null and empty become empty, which matches no keyword and has zero words.
        if (string.IsNullOrEmpty(prompt)) return string.Empty;
        var nfkc = SafeNormalize(prompt);

        // NFKC runs before the Cf strip, so a compatibility form is folded first and any format
        // character left over is removed.
        return FormatChars.Replace(nfkc, string.Empty).Replace('’', '\'').Replace('‘', '\'');
    }

    /// <summary>
    /// NFKC normalisation that survives a string carrying an unpaired UTF-16 surrogate, which
    /// the BCL rejects with ArgumentException: on that failure every unpaired surrogate is
    /// dropped, valid pairs are kept, and the rebuilt string is normalised again.
    /// </summary>
    internal static string SafeNormalize(string text)
    {
        // Normalize throws ArgumentException on an unpaired surrogate; the catch path rebuilds the
        // string without them.
        try { return text.Normalize(NormalizationForm.FormKC); }
        catch (ArgumentException)
        {
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    // The index is advanced past the low surrogate so it is not looked at again as
                    // a lone one.
                    sb.Append(c).Append(text[++i]);   // valid pair: keep
                    continue;
                }
                if (!char.IsSurrogate(c))             // a lone high or low surrogate is dropped
                    sb.Append(c);
            }
            // The rebuilt string holds only paired surrogates, so this second Normalize does not
            // fail on a lone one.
            return sb.ToString().Normalize(NormalizationForm.FormKC);
        }
    }

    /// <summary>
    /// Blank entries are dropped, and a phrase's inner spaces match any run of whitespace, so "this
    /// service" with two spaces still matches.
    /// </summary>
    private static Regex[] Compile(IReadOnlyList<string>? words)
    {
        if (words == null) return Array.Empty<Regex>();
        // Whole-word, case-insensitive, with whitespace inside a phrase tolerant of repeats.
        // Whole-word rather than substring is what stops "here" matching inside "where".
        return words
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Select(w => new Regex(
                @"(?<![\w])" + Regex.Escape(w.Trim()).Replace(@"\ ", @"\s+") + @"(?![\w])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToArray();
    }

    private static List<string> Matches(Regex[] patterns, string text)
    {
        var found = new List<string>();
        foreach (var pattern in patterns)
        {
            var m = pattern.Match(text);
            // Lower-cased so the reason text does not depend on how the user typed the keyword;
            // each pattern counts at most once per turn.
            if (m.Success) found.Add(m.Value.ToLowerInvariant());
        }
        return found;
    }

    /// <summary>
    /// An empty separator array splits on any whitespace, per String.Split.
    /// </summary>
    private static int WordCount(string text) =>
        text.Split(new char[0], StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>Words that point at where the user stands rather than naming a topic.</summary>
    private static readonly Regex Deictic = new(
        @"(?<![\w])(this|here|it|its|it's|that one)(?![\w])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Format-control characters (category Cf): zero-width joiners and spaces, the BOM,
    /// and the bidi override and isolate controls.</summary>
    private static readonly Regex FormatChars = new(@"\p{Cf}", RegexOptions.CultureInvariant);
}
