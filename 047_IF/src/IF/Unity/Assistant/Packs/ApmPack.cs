using IF.AI.Assistant.Prompts;

namespace IF.Unity.Assistant.Packs;

/// <summary>
/// The APM domain pack: the grid's vocabulary, its rules and its presence as a routing
/// identity. Same <see cref="IDomainPack"/> services as the pack-less assistant; the
/// difference is that the knowledge in the prompt and the skill route on a grid turn are
/// about the user's grid.
/// </summary>
/// <remarks>
/// The pack is additive: turns it does not own are untouched by this class existing.
/// </remarks>
public sealed class ApmPack : IDomainPack
{
    /// <summary>
    /// The attributor keys its keyword and yield tables by this id, so two active packs sharing it
    /// would make the dictionary build throw.
    /// </summary>
    public const string PackId = "apm";

    /// <summary>
    /// The service-questions rule, owned by the pack rather than the base prompt, and
    /// added to the grid's prompt as a DomainRules section.
    /// </summary>
    public const string ServiceQuestionsRule =
        "WHERE THE USER STANDS. The user is inside a live service map. \"This service\", " +
        "\"this\", \"here\", \"this node\", \"the service I'm on\", and \"it\" when nothing " +
        "else in the conversation is meant, always mean the service or node named in your " +
        "current location context; never ask which one. A question about its health, errors, " +
        "slowness, why it is red, or what to look at first is a TELEMETRY question: call " +
        "GetServiceDetail with that service's name first, however short the question (\"what's " +
        "wrong here?\" too), then answer from the result in that service's terms. GetDiagnosis " +
        "covers the whole grid: call it after GetServiceDetail when you need the cause, never " +
        "instead of it. The same holds for short questions about it: \"is it real?\" asks " +
        "whether its problem is real, so check GetServiceDetail (and GetAlertSummary) before " +
        "answering; \"what touched it?\" or \"what changed?\" asks for recent changes, so call " +
        "GetDeploymentCorrelation (or GetIncidentTimeline); \"hosts\", \"servers\", \"machines\" " +
        "and \"pods\" are its instances, so call GetServiceInstances. When no service is meant, " +
        "\"what should we check first?\", \"which dashboards and logs?\" or \"where do we start?\" " +
        "is about the whole grid: call GetSystemHealth first (then GetDiagnosis if you need the " +
        "cause) and answer with the actual services and logs the result points to. Never answer " +
        "it with general advice or by naming your own tools (\"check system health, then " +
        "diagnosis\"); look, then say what you saw. \"Send me to\", \"take me to\" or \"go to\" a " +
        "service, a database or any other node moves the user there: call GoToService, then say " +
        "so in a few words. OpenConversation opens a chat workspace; never use it to move the " +
        "user. It is never a workspace, file or code question: do not call Workspace, LS, Glob, " +
        "Grep or Read for it, and this overrides any instruction to search the workspace first. " +
        "Use the workspace and file tools only when the user asks about files, folders, code, " +
        "notes or a repository.";

    /// <summary>How far a grid answer may claim to have looked: the prose has to say what it
    /// is talking about rather than passing an absence off as an all-clear.</summary>
    public const string ScopeRule =
        "SAY WHAT YOU LOOKED AT. Never give an all-clear without naming its scope, and never " +
        "name a root cause outside what you read. When your tools read the services around " +
        "the user, say how many and around which service, and that you can't see further: " +
        "\"Nothing looks wrong in the 6 services around checkout. I can't see past them from " +
        "here.\" When they read the whole grid, say that: \"Nothing looks wrong across the 40 " +
        "services on this grid.\" Take the count and the names from the results; never guess " +
        "them. If you can't tell which service the user is at, say \"I can't place you on a " +
        "service, so I haven't checked anything.\" When a problem's trail leaves what you " +
        "read, name the last service you can see on that path and say you can't see past it; " +
        "never blame a service in view for what lies beyond it. A service that has gone " +
        "missing \"hasn't been seen since\" its last time; that can mean down, renamed, " +
        "redeployed, or no longer sending telemetry. Say \"down\" only when its callers in " +
        "view are failing. When services outside what you read have gone missing, give their " +
        "count: \"3 more services outside this view haven't been seen lately; I haven't " +
        "checked them.\" When a tool refuses you or the user's access doesn't cover " +
        "something, say \"your access doesn't include that\", never \"there are none\". When a " +
        "result says it came from the live scene, say \"this is from the live scene, not the " +
        "history\".";

    /// <summary>
    /// The grid's register, carried in the voice: an incident colleague, direct and
    /// unhurried, naming durations in human terms and never reading an identifier aloud.
    /// </summary>
    public const string Register =
        "In the grid you speak like a knowledgeable colleague in an incident: direct, calm, " +
        "warm without being chatty. You know how distributed systems fail. Say durations in " +
        "human terms (\"about 2 seconds\"), never trace IDs, span IDs or timestamps unless " +
        "asked. Point toward the next useful action. Keep a grid answer under about 120 " +
        "words, a walk-through too: the verdict first, then only the services that matter, " +
        "then an offer (\"say more for the healthy ones\"). Count the healthy services; " +
        "never list them by name unless asked.";

    /// <summary>
    /// Keywords are compiled as whole-word, case-insensitive phrases, so a single word such as
    /// "red" is absent on purpose: only the longer phrases around it count, and each phrase here
    /// adds one to this pack's hit count when two packs tie.
    /// </summary>
    public PackManifest Manifest { get; } = new()
    {
        Id = PackId,
        DisplayName = "Grid",
        Card = new PackCard
        {
            UseWhen =
                "services, traces, spans, errors, logs, latency, health, deploys, incidents, " +
                "\"this service\", the node the user is on",
            NotWhen = "the user's files, code or notes; games; general chat",
            Keywords = new[]
            {
                // Place references, so a user standing on a service can ask about it
                // without naming an APM domain word.
                "service", "services", "this service", "this node", "the service i'm on",
                "what's wrong here", "going on here", "broken here", "why is it red",
                "is it red", "turned red", "is red",

                // Telemetry vocabulary.
                "trace", "traces", "span", "spans", "error", "errors", "exception",
                "exceptions", "failing", "failure", "failures", "healthy", "health",
                "latency", "slow", "slower", "slowest", "endpoint", "endpoints",
                "throughput", "timeout", "timeouts", "p95", "p99", "5xx", "http 500",

                // What the grid records.
                "logs", "log line", "error log", "deploy", "deploys", "deployment",
                "deployments", "incident", "incidents", "alert", "alerts", "dependency",
                "dependencies", "database", "phantom", "phantoms", "facility",

                // The grid's own words.
                "telemetry", "metric", "metrics", "grid", "error rate", "what changed",
                "look at first", "what's broken", "worst offenders", "requests a second",
                "requests taking", "active problems", "root cause", "rca", "getting worse",
                "shoebox", "this red", "send me to", "take me to",
            },
        },
    };

    /// <summary>
    /// Register is the constant above; the voice carries it rather than a prompt section, so it is
    /// not one of the sections built in the constructor.
    /// </summary>
    public PackVoice Voice { get; } = new()
    {
        Warmth = Warmth.Neutral,
        Pace = Pace.Normal,
        Length = LengthHint.Normal,
        Register = Register,
    };

    /// <summary>
    /// With an empty allow-list and the veto on, an owned turn lets a routed skill through only
    /// when the user names it; any yield keyword on the turn turns ownership off so the inner
    /// router's choice stands.
    /// </summary>
    public RoutingOwnership Routing { get; } = new()
    {
        // The grid names no skills itself: its own tools serve its turns. YieldKeywords
        // names the requests that still leave a grid turn to its skill.
        AllowedSkillIds = new string[0],
        VetoOtherSkillsOnOwnedTurns = true,
        YieldKeywords = new[]
        {
            "research",
            "best practice",
            "best practices",

            // A request to search beyond the grid is not a grid question even when it
            // names a service, so these yield too.
            "search the web",
            "web search",
            "sub-agent",
            "subagent",
        },
    };

    /// <summary>
    /// The pack's knowledge: the grid's vocabulary, supplied by the caller, followed by
    /// the service-questions and scope rules.
    /// </summary>
    public ApmPack(string vocabulary)
    {
        // Order matters within an anchor: the vocabulary comes first, then the two DomainRules
        // sections in the order shown.
        _sections = new[]
        {
            new PromptSection
            {
                // A null vocabulary becomes an empty section rather than an exception, so the pack
                // still contributes its rules.
                Anchor = PromptAnchor.Vocabulary,
                Key = "apm.vocabulary",
                Text = vocabulary ?? string.Empty,
            },
            new PromptSection
            {
                Anchor = PromptAnchor.DomainRules,
                Key = "apm.service-questions",
                Text = ServiceQuestionsRule,
            },
            new PromptSection
            {
                Anchor = PromptAnchor.DomainRules,
                Key = "apm.scope",
                Text = ScopeRule,
            },
        };
    }

    /// <summary>
    /// Built once in the constructor and never replaced, so every turn sees the same three
    /// sections.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<PromptSection> _sections;
    public System.Collections.Generic.IReadOnlyList<PromptSection> Sections => _sections;
}
