/*
 * Lists the user's workspaces as the subfolders of one root folder and offers them to the model
 * and to other tools. FolderWorkspaceManager is registered once under both its manager and feature
 * roles, so InitializeAsync, which creates the "default" folder, and every listing use the same
 * Root. WorkspaceTool and GitTool both call ListAllAsync on each run, so folders added or removed
 * on disk show up at the next call. GitTool then runs one of three fixed git commands with the
 * matching folder as its working directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Features;
using IF.AI.Assistant.Abstractions.FileSystem;
using Microsoft.Extensions.DependencyInjection;

namespace IF.AI.Assistant.Workspace
{
    /// <summary>
    /// Workspaces are the folders under <see cref="Root"/> (default: ~/.ifa/workspaces); "default" is always there.
    /// A folder's id and name are its name.
    /// </summary>
    public sealed class FolderWorkspaceManager : IUnifiedWorkspaceManager, IAssistantFeature
    {
        public const string DefaultId = "default";

        public FolderWorkspaceManager(string root = null)
        {
            // A null root falls back to .ifa/workspaces under the user's profile folder; a given
            // root is used as is.
            Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ifa", "workspaces");
        }

        public string Root { get; }

        public Task InitializeAsync(IServiceProvider services)
        {
            // CreateDirectory also creates Root and any missing parents, and does nothing for a
            // folder that already exists, so a repeated call is harmless.
            Directory.CreateDirectory(Path.Combine(Root, DefaultId));
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<UnifiedWorkspace>> ListAllAsync(CancellationToken cancellationToken = default)
        {
            // Before Root exists the result is an empty list, not an error. Every path shares
            // Root, so the ordinal sort on full paths is an ordinal sort by folder name, which
            // puts "Zeta" before "alpha".
            IReadOnlyList<UnifiedWorkspace> list = Directory.Exists(Root)
                ? Directory.GetDirectories(Root).OrderBy(d => d, StringComparer.Ordinal).Select(d => new UnifiedWorkspace
                {
                    Id = Path.GetFileName(d), Name = Path.GetFileName(d), RootPath = d,
                }).ToList()
                : new List<UnifiedWorkspace>();
            return Task.FromResult(list);
        }
    }

    public sealed class WorkspaceTool : ToolBase<EmptyParameters>
    {
        private readonly IUnifiedWorkspaceManager _workspaces;
        public WorkspaceTool(IUnifiedWorkspaceManager workspaces) { _workspaces = workspaces; }
        public override string Name => "Workspace";
        public override string Description => "List the user's workspaces (switch with OpenConversation).";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            // Names are joined in the manager's order, e.g. "Workspaces: alpha, default".
            var all = await _workspaces.ListAllAsync(cancellationToken).ConfigureAwait(false);
            return ToolResult.Success("Workspaces: " + string.Join(", ", all.Select(w => w.Name)));
        }
    }

    public static class WorkspaceServiceCollectionExtensions
    {
        public static IServiceCollection AddWorkspace(this IServiceCollection services, string root = null)
        {
            // One instance backs all three registrations, so the tool lists the same folders the
            // feature initializes.
            var manager = new FolderWorkspaceManager(root);
            services.AddSingleton<IUnifiedWorkspaceManager>(manager);
            services.AddSingleton<IAssistantFeature>(manager);
            services.AddSingleton<ITool>(new WorkspaceTool(manager));
            return services;
        }
    }
}

namespace IF.AI.Assistant.Tool.Git
{
    public sealed class GitParameters
    {
        [Description("status, log or diff")] public string Command { get; set; }
        [Description("Workspace name (default: default)")] public string Workspace { get; set; }
    }

    /// <summary>Read-only git (status, log, diff) in a workspace's folder.</summary>
    public sealed class GitTool : ToolBase<GitParameters>
    {
        /// <summary>
        /// Maps the accepted command words to fixed git arguments; only one of these three strings
        /// ever reaches the command line, never the model's own text.
        /// </summary>
        private static readonly Dictionary<string, string> Allowed = new Dictionary<string, string>
        {
            ["status"] = "status --short --branch", ["log"] = "log --oneline -n 20", ["diff"] = "diff --stat",
        };
        private readonly IUnifiedWorkspaceManager _workspaces;

        public GitTool(IUnifiedWorkspaceManager workspaces) { _workspaces = workspaces; }
        public override string Name => "Git";
        public override string Description => "Read-only git in a workspace: status, log or diff.";

        public override async Task<ToolResult> ExecuteAsync(GitParameters parameters, CancellationToken cancellationToken = default)
        {
            // A missing command means "status"; the word is trimmed and lowercased before lookup,
            // so " Log " selects "log --oneline -n 20".
            if (!Allowed.TryGetValue((parameters?.Command ?? "status").Trim().ToLowerInvariant(), out var args))
                return ToolResult.Failure("Only status, log and diff are offered.");
            // A blank or missing name means the "default" folder; names match the listed folder
            // names case-insensitively.
            var name = string.IsNullOrWhiteSpace(parameters?.Workspace) ? "default" : parameters.Workspace;
            var ws = (await _workspaces.ListAllAsync(cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
            if (ws?.RootPath == null) return ToolResult.Failure($"No workspace named '{name}'.");
            var start = new ProcessStartInfo("git", args)
            {
                WorkingDirectory = ws.RootPath, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            try
            {
                using var process = Process.Start(start);
                // Standard output is read to its end first, then standard error, then the exit is
                // awaited; only the wait observes the cancellation token.
                var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                // Exit code 0 returns the output unchanged; any other code returns the trimmed
                // error text.
                return process.ExitCode == 0 ? ToolResult.Success(output) : ToolResult.Failure(error.Trim());
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Process.Start throws Win32Exception when the git executable cannot be started,
                // for example when it is not installed.
                return ToolResult.Failure("git is not available: " + e.Message);
            }
        }
    }

    public static class GitServiceCollectionExtensions
    {
        /// <summary>
        /// The manager is resolved when the tool is first built, so an IUnifiedWorkspaceManager,
        /// such as the one AddWorkspace registers, must be registered by then or GetRequiredService
        /// throws.
        /// </summary>
        public static IServiceCollection AddGit(this IServiceCollection services)
            => services.AddSingleton<ITool>(sp => new GitTool(sp.GetRequiredService<IUnifiedWorkspaceManager>()));
    }
}
