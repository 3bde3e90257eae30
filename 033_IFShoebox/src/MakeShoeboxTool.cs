/*
 * Loads a Mermaid diagram into the conversation's session and has the service check it without
 * running anything. The diagram is normalised first. The tool stops early in two cases: when the
 * text matches the diagram already held, or when too many diagrams have been loaded without a run.
 * Otherwise it stores the diagram in the session shared through ShoeboxToolContext and posts it to
 * /topology/parse, then turns the reply into a one-line summary. What is stored here is what
 * RunShoeboxTool fires and what ShareShoeboxTool links to later.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using Newtonsoft.Json.Linq;

namespace IF.Shoebox
{
    /// <summary>
    /// Lets the model load a Shoebox diagram and have the sidecar check it, without running it.
    ///
    /// The diagram is remembered as the conversation's Shoebox, so the run and share tools act on
    /// it later without being handed it again.
    /// </summary>
    [Description("Use this WHENEVER the user asks for a shoebox -- of services, APIs, microservices, or anything calling anything else. Those requests are a Mermaid diagram and a run, never code, a repo, Docker Compose or a folder.")]
    public sealed class MakeShoeboxTool : ToolBase<MakeShoeboxParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        /// <summary>
        /// Shared with the run and share tools, so the session reached through it is the one they
        /// read.
        /// </summary>
        private readonly ShoeboxToolContext _context;

        public MakeShoeboxTool(ShoeboxToolContext context)
        {
            // A null context is refused at construction, so ExecuteAsync never has to check it.
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// RunShoeboxTool's failure message refers to this tool by this exact name.
        /// </summary>
        public override string Name => "MakeShoebox";

        /// <summary>
        /// The guidance here matches the guards in ExecuteAsync: load once per turn, and use
        /// RunShoebox or ShareShoebox for a diagram that is already held.
        /// </summary>
        public override string Description =>
            "USE THIS WHENEVER THE USER ASKS FOR A SHOEBOX -- of services, APIs, microservices, a chain, or anything calling anything else. " +
            "A shoebox request is a Mermaid diagram and a run: NEVER service code, a repo, Docker Compose, Kubernetes or a folder, " +
            "and never ask which language, stack or framework. Write the diagram yourself from what they said and call this; " +
            "do not ask what they meant. CALL THIS EXACTLY ONCE with the complete diagram, then call RunShoebox. " +
            "NEVER call it a second time in a turn -- not to fix notes, not to remove cycles, not to try a different shape. " +
            "Whatever comes back is the answer. ONLY FOR A NEW SYSTEM, OR A CHANGE THE USER JUST ASKED FOR. " +
            "If a diagram is already loaded and they ask to run it again, to fire it, for a link, for a share, or for what it did, " +
            "call RunShoebox or ShareShoebox ALONE -- the loaded diagram IS the one you made, it is held for you, and retyping it " +
            "here replaces it with a copy that has drifted. It loads the diagram as the conversation's Shoebox and checks it, " +
            "WITHOUT running anything, and emits no telemetry. It returns the entry point, the service count, any cycles and any notes. " +
            "Those describe what was read; they are NOT a request to redraw. PASS THEM ON TO THE USER IN YOUR REPLY, in the tool's own " +
            "words, and then carry on and run it -- the user is the one who can act on them, you are not. " +
            "The diagram is remembered, so RunShoebox fires it without being handed it again.";

        /// <summary>
        /// How many diagrams may be loaded in a row without running one before further loads are refused.
        /// </summary>
        public const int MaxDiagramsBeforeRun = 2;

        /// <summary>
        /// Of the three early exits, only a missing diagram is returned as a Failure; the other two
        /// are returned as Success with instructions to run.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(MakeShoeboxParameters parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Null parameters reach Normalise as a null diagram, and a null result from it is the
            // only case reported as missing input.
            var diagram = ShoeboxSession.Normalise(parameters?.Diagram);
            if (diagram == null)
                return ToolResult.Failure("No diagram was given. Pass the Mermaid text to build from.");

            var session = _context.Session;
            // Read before RememberDiagram, so it holds the runs recorded against the diagram that
            // is about to be replaced.
            var replacedRuns = session.RunCount;

            // This check comes before the load limit, so resending the held diagram still gets a
            // description even when further loads would be refused. Being ordinal, it treats a
            // change in letter case as a different diagram.
            if (string.Equals(diagram, session.Diagram, StringComparison.Ordinal))
            {
                // Resending the diagram that is already loaded changes nothing: nothing is re-parsed
                // and nothing is re-run.
                return ToolResult.Success(
                    "That is the diagram already loaded -- unchanged, so nothing was re-checked and " +
                    "nothing was re-sent. " + session.Describe() +
                    " Call RunShoebox to fire it, or ShareShoebox for a link.");
            }

            // With the limit at 2, a count of 0 or 1 lets the load go ahead, and a count of 2 or
            // more refuses it.
            if (session.DiagramsLoadedSinceRun >= MaxDiagramsBeforeRun)
            {
                // RememberDiagram is never reached on this path, so the held diagram and its
                // counters stay as they were.
                return ToolResult.Success(
                    "NOT LOADED. " + session.DiagramsLoadedSinceRun + " diagrams have been loaded in a row without " +
                    "running any of them, which is the loop that spent a user's whole token window (Bug 3357). " +
                    "The diagram already loaded is untouched and still runnable: " +
                    session.Describe() + " " +
                    "CALL RunShoebox NOW and tell the user what you would have changed and why, so they can decide. " +
                    "If they want a different system, they can say so and you may load one after the run.");
            }

            // Remembered only once it passes both guards, so a refused redraw neither displaces
            // the held diagram nor spends one of the two allowed turns.
            session.RememberDiagram(diagram);
            try
            {
                // The request carries the session's held Diagram rather than the local variable,
                // so the service checks what the other tools will use.
                var request = new JObject { ["diagram"] = _context.Session.Diagram }.ToString();
                // PostAsync throws on an empty reply, a reply that is not JSON, or a reply with an
                // error field; the catch below handles all three.
                var json = await _context.PostAsync("/topology/parse", request, cancellationToken).ConfigureAwait(false);

                // Added only when the replaced diagram had run; for example, with replacedRuns 3
                // the reply opens with "HAD RUN 3 time(s)".
                var replacement = replacedRuns > 0
                    ? "THIS REPLACED THE DIAGRAM THAT HAD RUN " + replacedRuns + " time(s) -- the loaded " +
                      "diagram is now this new one and has not run. Tell the user you redrew it, and run it again before sharing a link. "
                    : string.Empty;
                // SummariseParse turns the parse reply into text such as "entry point A, 2
                // service(s), no cycles."; missing fields read as "(none)" or 0.
                return ToolResult.Success(replacement + "Loaded and checked, nothing run yet: " + ShoeboxToolContext.SummariseParse(json) + " Call RunShoebox to fire it.");
            }
            catch (Exception ex)
            {
                // The diagram was remembered before the post, so after a failed parse the new
                // diagram is still the held one.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Classed as Explore, while the run and share tools class their actions as External.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Loaded and checked the diagram" : "Could not load the diagram",
                Category = ActionCategory.Explore,
                Success = result.IsSuccess
            };
        }
    }
}
