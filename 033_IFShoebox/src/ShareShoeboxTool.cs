/*
 * Returns an editor link for the diagram held in the session. It refuses when no diagram is held.
 * Otherwise it posts the diagram and the session's shoebox id to /share and builds the reply from
 * the returned url. It adds notes when the service flags the link as long, or when a shoebox
 * exists but the held diagram has not run in it. It neither creates a shoebox nor runs anything,
 * so its output depends on what the make and run tools have left in the session.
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
    /// Hands back a link that opens the held diagram in the editor.
    /// </summary>
    [Description("Use this when the user wants to see or send the diagram. Returns a link that opens the loaded Shoebox diagram in the editor.")]
    public sealed class ShareShoeboxTool : ToolBase<EmptyParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        /// <summary>
        /// Holds the session the make and run tools write to.
        /// </summary>
        private readonly ShoeboxToolContext _context;

        public ShareShoeboxTool(ShoeboxToolContext context)
        {
            // A null context is refused here, as in the other two tools.
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public override string Name => "ShareShoebox";

        public override string Description =>
            "USE THIS ONLY WHEN THE USER ASKS FOR A LINK, a share, or to open the diagram " +
            "elsewhere. It returns a URL that opens the loaded diagram in the Shoebox editor. " +
            "IT DOES NOT RUN ANYTHING: if the user asked to run, fire, execute or try the " +
            "shoebox, call RunShoebox instead. It only opens a diagram; it does not change what " +
            "is drawn on the grid. " +
            "IT NEEDS NO DIAGRAM: the loaded one is held for you. Do NOT call MakeShoebox first " +
            "-- that replaces what is loaded with a retyped copy and the link stops matching " +
            "what ran.";

        /// <summary>
        /// The parameters are not used; everything comes from the session.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The link always comes from the held diagram, never from the parameters.
            if (!_context.Session.HasDiagram)
            {
                return ToolResult.Failure(
                    "No diagram is loaded in this conversation, so there is nothing to share yet.");
            }

            try
            {
                // The id is sent as an empty string when no run has created a shoebox yet.
                var request = new JObject
                {
                    ["diagram"] = _context.Session.Diagram,
                    ["shoeboxId"] = _context.Session.ShoeboxId ?? string.Empty
                }.ToString();
                // PostAsync has already thrown for an empty reply, a reply that is not JSON, or a
                // reply with an error field, so the parse below sees a JSON object.
                var json = await _context.PostAsync("/share", request, cancellationToken).ConfigureAwait(false);

                // Without a URL in the reply, hand back the returned body as it is.
                var parsed = JObject.Parse(json);
                var url = parsed.Value<string>("url");
                if (string.IsNullOrEmpty(url))
                    return ToolResult.Success(json);

                // The hint is read only when a url exists, and it appears only inside the
                // long-link note.
                var hint = parsed.Value<string>("hint");

                // Only an explicit true adds the note; a missing, null or false flag adds nothing.
                var trace = parsed.Value<bool?>("tooLongForSomeClients") == true
                    ? " NOTE: this link is long enough that some clients will cut it." + (string.IsNullOrEmpty(hint) ? string.Empty : " " + hint)
                    : string.Empty;

                // Warn when the loaded diagram is not the one that ran under this shoebox.
                var stale = _context.Session.HasShoeboxId && !_context.Session.HeldDiagramHasRun
                    ? " NOTE: this opens the diagram currently loaded, which is NOT the one that ran under " +
                      "this shoebox. Run it before you send this, or say plainly that the traces belong to " +
                      "an earlier version."
                    : string.Empty;

                // Notes follow the url in a fixed order: the long-link note first, then the
                // stale-diagram note.
                return ToolResult.Success(url + trace + stale);
            }
            catch (Exception ex)
            {
                // Post failures come back as the exception message, with no link.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Classed as External, the same as the run tool.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Shared the Shoebox diagram" : "Failed to share the Shoebox diagram",
                Category = ActionCategory.External,
                Success = result.IsSuccess
            };
        }
    }
}
