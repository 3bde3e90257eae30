/*
 * Picks a skill and agent for a prompt, turns that choice into agent instructions, and registers
 * both steps with dependency injection. Skills collected on a SkillsBuilder become one
 * SkillAgentRegistry in FinalizeSkills, which KeywordSkillRouter and SkillExecutor then share. The
 * router returns a skill id, an agent id and a confidence, and the executor looks those ids up
 * again to build the instruction text. The extension classes at the end each add one fixed skill
 * whose keywords are given as comma-separated strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Skills.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace IF.AI.Assistant.Skills.Abstractions
{
    public sealed class SkillRoutingDecision
    {
        public string SkillId { get; set; }
        public string AgentId { get; set; }
        public double Confidence { get; set; }
    }

    public sealed class SkillRoutingContext { }

    public interface ISkillRouter
    {
        Task<SkillRoutingDecision> RouteAsync(string prompt, SkillRoutingContext context = null, CancellationToken cancellationToken = default);
    }

    public sealed class SkillAgent
    {
        public string Id { get; set; }
        public string Instructions { get; set; }
        public IReadOnlyList<string> Keywords { get; set; } = Array.Empty<string>();
    }

    /// <summary>A skill: keywords that call it up and the agents that carry it out (the first is its default).</summary>
    public sealed class SkillDefinition
    {
        public string Id { get; set; }
        public IReadOnlyList<string> Keywords { get; set; } = Array.Empty<string>();
        public IReadOnlyList<SkillAgent> Agents { get; set; } = Array.Empty<SkillAgent>();
    }

    public interface ISkillAgentRegistry
    {
        IReadOnlyList<SkillDefinition> Skills { get; }
    }

    /// <summary>Optional: a skill id and confidence for a prompt.</summary>
    public interface IIntentClassifier
    {
        (string SkillId, double Confidence)? Classify(string prompt);
    }
}

namespace IF.AI.Assistant.Skills.Core
{
    public sealed class SkillAgentRegistry : ISkillAgentRegistry
    {
        /// <summary>
        /// The skills are copied into a list once, so later changes to the source sequence are not
        /// seen.
        /// </summary>
        public SkillAgentRegistry(IEnumerable<SkillDefinition> skills) { Skills = skills.ToList(); }
        public IReadOnlyList<SkillDefinition> Skills { get; }
    }

    /// <summary>
    /// Routes a prompt to the skill whose keywords it names most (whole words, case ignored); the agent is the one
    /// whose own keywords it names, else the skill's first. Confidence is the share of the skill's hits among all hits.
    /// </summary>
    public sealed class KeywordSkillRouter : ISkillRouter
    {
        /// <summary>
        /// Decisions below this are dropped: a skill must hold at least half of all keyword hits,
        /// or the classifier must report at least 0.5.
        /// </summary>
        public const double MinConfidence = 0.5;
        private readonly ISkillAgentRegistry _registry;
        private readonly IIntentClassifier _classifier;
        private readonly ILogger _logger;

        public KeywordSkillRouter(ISkillAgentRegistry registry, IIntentClassifier classifier = null, ILogger logger = null)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _classifier = classifier;
            _logger = logger ?? NullLogger.Instance;
        }

        public Task<SkillRoutingDecision> RouteAsync(string prompt, SkillRoutingContext context = null, CancellationToken cancellationToken = default)
        {
            // An empty or whitespace prompt routes nowhere.
            if (string.IsNullOrWhiteSpace(prompt)) return Task.FromResult<SkillRoutingDecision>(null);
            var classified = _classifier?.Classify(prompt);
            var scored = _registry.Skills.Select(s => (Skill: s, Hits: Hits(prompt, s.Keywords))).Where(x => x.Hits > 0).ToList();
            var total = scored.Sum(x => x.Hits);
            // OrderByDescending is stable, so a tie goes to the skill registered first. With no
            // hits, best is the default tuple, which gives a null skill and confidence 0.
            var best = scored.OrderByDescending(x => x.Hits).FirstOrDefault();
            SkillDefinition skill = best.Skill;
            // Hits of 3 for one skill and 1 for another give 3 / 4 = 0.75; a 1-to-1 tie gives 0.5,
            // which still passes.
            double confidence = total == 0 ? 0 : (double)best.Hits / total;
            // The classifier wins only with strictly higher confidence, and its id is matched
            // case-sensitively; an unknown id leaves skill null and the route null.
            if (classified is { } c && c.Confidence > confidence)
            {
                skill = _registry.Skills.FirstOrDefault(s => s.Id == c.SkillId);
                confidence = c.Confidence;
            }
            if (skill == null || confidence < MinConfidence) return Task.FromResult<SkillRoutingDecision>(null);
            // Agents are ranked by their own keyword hits. With all at zero the first agent, the
            // skill's default, is kept, and an empty agent list gives a null AgentId.
            var agent = skill.Agents.OrderByDescending(a => Hits(prompt, a.Keywords)).FirstOrDefault();
            _logger.LogDebug("Keyword route {Skill}/{Agent} ({Confidence:F2})", skill.Id, agent?.Id, confidence);
            return Task.FromResult(new SkillRoutingDecision { SkillId = skill.Id, AgentId = agent?.Id, Confidence = confidence });
        }

        /// <summary>
        /// Each keyword counts once however often it occurs. The lookarounds reject a match next to
        /// a letter, digit, underscore or hyphen, so "plan" is not found in "planet" or "re-plan".
        /// </summary>
        private static int Hits(string prompt, IEnumerable<string> keywords)
            => keywords.Count(k => Regex.IsMatch(prompt, @"(?<![\w-])" + Regex.Escape(k) + @"(?![\w-])", RegexOptions.IgnoreCase));
    }

    /// <summary>Turns a routing decision into the agent's instructions for the turn.</summary>
    public sealed class SkillExecutor
    {
        private readonly ISkillAgentRegistry _registry;
        private readonly ILogger _logger;

        public SkillExecutor(ISkillAgentRegistry registry, ILoggerFactory loggers = null)
        {
            _registry = registry;
            _logger = loggers?.CreateLogger("IF.AI.Assistant.Skills.Core.SkillExecutor") ?? NullLogger.Instance;
        }

        /// <summary>
        /// Ids are matched ignoring case here, and an unknown agent id falls back to the skill's
        /// first agent. The result reads, for example, "SKILL eng-team / reviewer. " followed by
        /// the agent's instructions.
        /// </summary>
        public string Prepare(SkillRoutingDecision decision)
        {
            var skill = _registry.Skills.FirstOrDefault(s => string.Equals(s.Id, decision.SkillId, StringComparison.OrdinalIgnoreCase));
            var agent = skill?.Agents.FirstOrDefault(a => string.Equals(a.Id, decision.AgentId, StringComparison.OrdinalIgnoreCase))
                        ?? skill?.Agents.FirstOrDefault();
            // An unknown skill, or a skill with no agents, gives null.
            if (agent == null) return null;
            _logger.LogInformation("Executing agent {Agent} from skill {Skill}", agent.Id, skill.Id);
            return $"SKILL {skill.Id} / {agent.Id}. {agent.Instructions}";
        }
    }

    public sealed class SkillsBuilder
    {
        internal SkillsBuilder(IServiceCollection services) { Services = services; }
        public IServiceCollection Services { get; }
        internal List<SkillDefinition> Skills { get; } = new List<SkillDefinition>();

        public SkillsBuilder Add(SkillDefinition skill) { Skills.Add(skill); return this; }

        /// <summary>Registers the skills, the executor and (unless one is registered) the keyword router.</summary>
        public IServiceCollection FinalizeSkills()
        {
            // The registry takes the list as it is at this call, so skills added afterwards are
            // never seen.
            var registry = new SkillAgentRegistry(Skills);
            Services.AddSingleton<ISkillAgentRegistry>(registry);
            Services.AddSingleton(sp => new SkillExecutor(registry, sp.GetService<ILoggerFactory>()));
            // TryAddSingleton keeps any ISkillRouter that is already registered. The classifier
            // and logger may resolve to null.
            Services.TryAddSingleton<ISkillRouter>(sp => new KeywordSkillRouter(registry, sp.GetService<IIntentClassifier>(),
                sp.GetService<ILogger<KeywordSkillRouter>>()));
            return Services;
        }

        /// <summary>
        /// Splitting does no trimming, so keywords must be written with no spaces around the
        /// commas.
        /// </summary>
        internal static SkillDefinition Skill(string id, string keywords, params (string Id, string Keywords, string Instructions)[] agents)
            => new SkillDefinition
            {
                Id = id,
                Keywords = keywords.Split(','),
                Agents = agents.Select(a => new SkillAgent { Id = a.Id, Keywords = a.Keywords.Split(','), Instructions = a.Instructions }).ToList(),
            };
    }

    public static class SkillServiceCollectionExtensions
    {
        /// <summary>
        /// Nothing is registered until FinalizeSkills is called after the Add calls.
        /// </summary>
        public static SkillsBuilder AddSkills(this IServiceCollection services) => new SkillsBuilder(services);
    }
}

namespace IF.AI.Assistant.Skills.Core.Skills.ProblemSolving
{
    public static class ProblemSolvingSkillExtensions
    {
        /// <summary>
        /// With a single agent, agent keywords never change the choice.
        /// </summary>
        public static SkillsBuilder AddProblemSolvingSkill(this SkillsBuilder b) => b.Add(SkillsBuilder.Skill("problem-solving",
            "root cause,troubleshoot,debug,solve,fix the problem,step by step",
            ("solver", "plan,steps", "Break the problem into steps, test each against the evidence, and give the next action.")));
    }
}

namespace IF.AI.Assistant.Skills.Core.Skills.Adversary
{
    public static class AdversarySkillExtensions
    {
        public static SkillsBuilder AddAdversarySkill(this SkillsBuilder b) => b.Add(SkillsBuilder.Skill("adversary",
            "critique,poke holes,devil's advocate,challenge,what could go wrong",
            ("critic", "critique,challenge", "Argue against the proposal; name its weakest assumption and what would break it.")));
    }
}

namespace IF.AI.Assistant.Skills.Core.Skills.NasaSe
{
    public static class NasaSeSkillExtensions
    {
        public static SkillsBuilder AddNasaSeSkill(this SkillsBuilder b) => b.Add(SkillsBuilder.Skill("nasa-se",
            "requirements,systems engineering,lifecycle,verification,validation,concept of operations",
            ("systems-engineer", "requirements,verification", "Work through requirements, design, verification and validation in order.")));
    }
}

namespace IF.AI.Assistant.Skills.Core.Skills.PromptEngineering
{
    public static class PromptEngineeringSkillExtensions
    {
        public static SkillsBuilder AddPromptEngineeringSkill(this SkillsBuilder b) => b.Add(SkillsBuilder.Skill("prompt-engineering",
            "prompt,system prompt,input output spec,io spec",
            ("prompt-engineer", "prompt", "Write the input/output specification first, then the prompt that meets it.")));
    }
}

namespace IF.AI.Assistant.Skills.Core.Skills.RedTeam
{
    public static class RedTeamSkillExtensions
    {
        /// <summary>
        /// A prompt with "defend" or "mitigate" selects blue. Ties, such as one naming both "red
        /// team" and "blue team", go to red, which is listed first.
        /// </summary>
        public static SkillsBuilder AddRedTeamSkill(this SkillsBuilder b) => b.Add(SkillsBuilder.Skill("red-team",
            "threat model,red team,blue team,attack,attacker,security review",
            ("red", "attack,attacker,red team", "Play the attacker: list the likeliest attack paths and their impact."),
            ("blue", "defend,blue team,mitigate", "Play the defender: for each threat give the mitigation and how to detect it.")));
    }
}

namespace IF.AI.Assistant.Skills.Core.Skills.EngTeam
{
    public static class EngTeamSkillExtensions
    {
        /// <summary>
        /// A prompt matching only the second agent's keyword selects reviewer; a tie with the
        /// architect's keywords goes to architect.
        /// </summary>
        public static SkillsBuilder AddEngTeamSkill(this SkillsBuilder b) => b.Add(SkillsBuilder.Skill("eng-team",
            "architecture,code review,design review,specialist,team review",
            ("architect", "architecture,design", "Review as an architect: structure, coupling, and what will hurt later."),
            ("reviewer", "code review", "Review as a senior engineer: correctness first, then clarity.")));
    }
}
