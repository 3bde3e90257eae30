/*
 * Collects guidance files that other coding tools leave at a workspace root and returns them as
 * one text, capped at MaxLength characters.
 */
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace IF.AI.Assistant.Integration.ThirdParty
{
    /// <summary>Guidance files other tools leave in a workspace (AGENTS.md and the like), read as the workspace's rules.</summary>
    public sealed class ThirdPartyInstructions
    {
        public static readonly string[] FileNames = { "AGENTS.md", "CLAUDE.md", ".github/copilot-instructions.md" };
        public const int MaxLength = 8000;

        public string Read(string workspaceRoot)
        {
            if (string.IsNullOrEmpty(workspaceRoot)) return null;
            // Files are read in FileNames order, missing ones skipped, and joined by a blank line.
            var text = string.Join("\n\n", FileNames.Select(f => Path.Combine(workspaceRoot, f)).Where(File.Exists).Select(File.ReadAllText));
            // Null when the joined text is empty; longer text is cut at 8000 characters, possibly
            // in the middle of a file.
            return text.Length == 0 ? null : text.Length > MaxLength ? text.Substring(0, MaxLength) : text;
        }
    }

    public static class ThirdPartyServiceCollectionExtensions
    {
        public static IServiceCollection AddThirdPartyInstructions(this IServiceCollection services)
            => services.AddSingleton(new ThirdPartyInstructions());
    }
}
