/*
 * Holds the options for the conversation engine, folds older chat history into short summary
 * notes, and stores each conversation as a JSON file on disk. AddAssistantMind builds one options
 * object from the configuration section and the caller's delegate. It then registers a factory
 * that creates an Assistant for each workspace and id, resolving the backend, tools and optional
 * services from the container at that moment. ContextPreservationOptions reaches each Assistant
 * through the container. FileSessionManager is registered under two interfaces, and it lists and
 * restores sessions by their position in a newest-first ordering of the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Context;
using IF.AI.Assistant.Abstractions.Features;
using IF.AI.Assistant.Abstractions.Personality;
using IF.AI.Assistant.Abstractions.Session;
using IF.AI.Assistant.Core.Personality;
using IF.AI.Assistant.Core.Tools;
using IF.AI.Assistant.Integration.ThirdParty;
using IF.AI.Assistant.Skills.Abstractions;
using IF.AI.Assistant.Skills.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace IF.AI.Assistant.Core.Features
{
    /// <summary>
    /// The single instance registered by AddAssistantMind is the same object handed to every
    /// Assistant its factory creates.
    /// </summary>
    public sealed class AssistantServiceOptions
    {
        public Persona Persona { get; set; } = Persona.TessaBase;
        public bool ThinkingChannelEnabled { get; set; }
        public bool EnableLocalizationDocument { get; set; }
        /// <summary>
        /// Defaults to 20. AddAssistantMind replaces it with the MaxHistory configuration value
        /// when that value parses as an integer, and the configure delegate can override both.
        /// </summary>
        public int MaxHistory { get; set; } = 20;
        public EphemeralContextOptions ContextOptions { get; set; }
    }

    /// <summary>
    /// Rules for folding old history into summary notes. AddContextPreservation registers one
    /// instance, and the assistant factory passes it to each Assistant, or passes null when it is
    /// not registered.
    /// </summary>
    public sealed class ContextPreservationOptions
    {
        public int ActiveWindowSize { get; set; } = 10;
        public int ContextWindowTokens { get; set; } = 128000;
        public int MaxSummaryTokens { get; set; } = 1500;
        public int SummaryEpochSize { get; set; } = 15;

        /// <summary>
        /// Keeps the last <see cref="ActiveWindowSize"/> messages verbatim; older ones, in epochs of
        /// <see cref="SummaryEpochSize"/>, become one short note each, capped at <see cref="MaxSummaryTokens"/> (4 chars a token).
        /// </summary>
        public IReadOnlyList<ChatMessage> Apply(IReadOnlyList<ChatMessage> history)
        {
            // A history no longer than the window is returned unchanged, as the same list
            // instance.
            if (history.Count <= ActiveWindowSize) return history;
            // Worked example: 40 messages with a window of 10 gives 30 older messages. With an
            // epoch of 15 these become 2 notes, and the result has 2 + 10 = 12 messages.
            var older = history.Take(history.Count - ActiveWindowSize).ToList();
            var notes = new List<ChatMessage>();
            // Math.Max(1, ...) keeps a zero or negative epoch size from making the step zero,
            // which would loop forever.
            for (var i = 0; i < older.Count; i += Math.Max(1, SummaryEpochSize))
            {
                // Only user messages feed a note, so an epoch with no user messages still yields a
                // note holding just the prefix.
                var said = older.Skip(i).Take(Math.Max(1, SummaryEpochSize))
                    .Where(m => m.Role == ChatRole.User).Select(m => FirstLine(m.Content));
                var note = "Earlier the user asked: " + string.Join("; ", said);
                // At 4 characters per token, the default 1500 tokens caps each note at 6000
                // characters.
                var cap = MaxSummaryTokens * 4;
                notes.Add(new ChatMessage { Role = ChatRole.System, Content = note.Length > cap ? note.Substring(0, cap) : note });
            }
            // Summary notes come first, followed by the untouched recent messages in their
            // original order.
            return notes.Concat(history.Skip(older.Count)).ToList();
        }

        private static string FirstLine(string text)
        {
            // Null becomes empty, and only the text before the first newline is kept.
            text = (text ?? string.Empty).Split('\n')[0].Trim();
            // A line longer than 80 characters is cut to 80 and an ellipsis is added, giving 81
            // characters.
            return text.Length > 80 ? text.Substring(0, 80) + "…" : text;
        }
    }

    public sealed class SessionPersistenceOptions
    {
        public int MaxReplayMessages { get; set; } = 50;
        public int RetentionDays { get; set; } = 30;
        /// <summary>
        /// Defaults to .ifa/sessions under the user profile folder.
        /// </summary>
        public string RootPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ifa", "sessions");
    }

    /// <summary>Each conversation as a JSON file under <see cref="SessionPersistenceOptions.RootPath"/>.</summary>
    public sealed class FileSessionManager : ISessionManager, IAssistantFeature
    {
        private readonly SessionPersistenceOptions _options;

        public FileSessionManager(SessionPersistenceOptions options) { _options = options; }

        /// <summary>
        /// The shape of each JSON file. Files that fail to parse or have no Messages are skipped
        /// when sessions are read back.
        /// </summary>
        private sealed class Stored
        {
            public string Id { get; set; }
            public DateTime CreatedAt { get; set; }
            public List<ChatMessage> Messages { get; set; }
        }

        public Task InitializeAsync(IServiceProvider services)
        {
            // The folder is created first, then every .json file last written before the cutoff is
            // deleted. With the default of 30 days, a file untouched for 31 days is removed.
            Directory.CreateDirectory(_options.RootPath);
            var cutoff = DateTime.UtcNow.AddDays(-_options.RetentionDays);
            foreach (var file in Directory.GetFiles(_options.RootPath, "*.json").Where(f => File.GetLastWriteTimeUtc(f) < cutoff))
                File.Delete(file);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The id is the UTC time to the millisecond, a dash, then the first six hex digits of a
        /// new GUID. Ids created later therefore sort later as plain text.
        /// </summary>
        public string NewSessionId() => DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public async Task SaveAsync(IAssistant conversation, CancellationToken cancellationToken = default)
        {
            // Only user and assistant turns are kept. Each is copied into a new ChatMessage
            // holding just role, content and timestamp.
            var messages = conversation.History.Where(m => m.Role == ChatRole.User || m.Role == ChatRole.Assistant)
                .Select(m => new ChatMessage { Role = m.Role, Content = m.Content, TimestampUtc = m.TimestampUtc }).ToList();
            // When there is nothing to keep, no file is created or overwritten.
            if (messages.Count == 0) return;
            Directory.CreateDirectory(_options.RootPath);
            var path = Path.Combine(_options.RootPath, conversation.ConversationId + ".json");
            // An existing file keeps its original creation time, or falls back to now if that file
            // cannot be read. A new file takes the timestamp of its first kept message.
            var created = File.Exists(path) ? Read(path)?.CreatedAt ?? DateTime.UtcNow : messages[0].TimestampUtc;
            var json = JsonConvert.SerializeObject(new Stored { Id = conversation.ConversationId, CreatedAt = created, Messages = messages });
            // The whole file is rewritten on every save, which also updates its last write time
            // and so moves it to the front of Newest.
            await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
        }

        public Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken cancellationToken = default)
        {
            // MessageCount is the number of stored user and assistant messages, not the number
            // that a restore would replay.
            IReadOnlyList<SessionSummary> list = Newest().Select(s => new SessionSummary
            {
                SessionId = s.Id, CreatedAt = s.CreatedAt, MessageCount = s.Messages.Count,
                FirstUserMessage = s.Messages.FirstOrDefault(m => m.Role == ChatRole.User)?.Content,
            }).ToList();
            return Task.FromResult(list);
        }

        public Task<SessionRestoreResult> RestoreAsync(int index, CancellationToken cancellationToken = default)
        {
            // The index is zero-based into the newest-first list. An index past the end yields a
            // default result, so WasRestored stays false.
            var stored = Newest().ElementAtOrDefault(index);
            if (stored == null) return Task.FromResult(new SessionRestoreResult());
            // Only the last MaxReplayMessages are replayed. For example, 80 stored messages with a
            // limit of 50 skips the first 30.
            var replay = stored.Messages.Skip(Math.Max(0, stored.Messages.Count - _options.MaxReplayMessages)).ToList();
            return Task.FromResult(new SessionRestoreResult
            {
                WasRestored = replay.Count > 0, SessionName = stored.Id, MessageCount = replay.Count, Messages = replay,
            });
        }

        private IEnumerable<Stored> Newest()
        {
            if (!Directory.Exists(_options.RootPath)) return Enumerable.Empty<Stored>();
            // Files are ordered by last write time, newest first, and every file is read on each
            // call. Unreadable files are dropped, so indexes count readable sessions only.
            return Directory.GetFiles(_options.RootPath, "*.json").OrderByDescending(File.GetLastWriteTimeUtc)
                .Select(Read).Where(s => s?.Messages != null);
        }

        private static Stored Read(string path)
        {
            // Any read or parse error yields null instead of throwing.
            try { return JsonConvert.DeserializeObject<Stored>(File.ReadAllText(path)); }
            catch (Exception) { return null; }
        }
    }

    public static class AssistantServiceCollectionExtensions
    {
        /// <summary>The conversations ("mind") over the registered backend, tools, personality, approval and skills.</summary>
        public static IServiceCollection AddAssistantMind(this IServiceCollection services, IConfigurationSection llm,
            Action<AssistantServiceOptions> configure = null)
        {
            var options = new AssistantServiceOptions();
            // A null section or a value that does not parse leaves the default in place.
            if (bool.TryParse(llm?["ThinkingChannelEnabled"], out var thinking)) options.ThinkingChannelEnabled = thinking;
            if (int.TryParse(llm?["MaxHistory"], out var maxHistory)) options.MaxHistory = maxHistory;
            // The delegate runs after the configuration values are applied, so its settings win.
            configure?.Invoke(options);
            services.AddSingleton(options);
            // The inner lambda runs each time a conversation is created, so services are resolved
            // per Assistant. Optional services come back null when they are not registered, and
            // the personality falls back to DefaultPersonalityProvider.
            services.AddSingleton<IAssistantMind>(sp => new AssistantMind((workspace, id) => new Assistant(id, workspace,
                sp.GetRequiredService<IAssistantBackend>(),
                sp.GetServices<ITool>(),
                sp.GetService<IPersonalityProvider>() ?? new DefaultPersonalityProvider(),
                options,
                sp.GetService<ToolApprovalManager>(),
                sp.GetService<ISkillRouter>(),
                sp.GetService<SkillExecutor>(),
                sp.GetService<ILoggerFactory>()?.CreateLogger("IF.AI.Assistant.Core.Assistant"),
                sp.GetService<ContextPreservationOptions>(),
                sp.GetService<ThirdPartyInstructions>()?.Read(workspace.RootPath))));
            return services;
        }

        public static IServiceCollection AddContextPreservation(this IServiceCollection services, Action<ContextPreservationOptions> configure)
        {
            var options = new ContextPreservationOptions();
            configure?.Invoke(options);
            // AddAssistantMind picks this singleton up through GetService, so it only takes effect
            // if it is registered before the container is built.
            return services.AddSingleton(options);
        }

        public static IServiceCollection AddSessionPersistence(this IServiceCollection services, Action<SessionPersistenceOptions> configure)
        {
            var options = new SessionPersistenceOptions();
            configure?.Invoke(options);
            // The same instance is registered as both ISessionManager and IAssistantFeature, so
            // the retention sweep in InitializeAsync and the session calls share one set of
            // options.
            var manager = new FileSessionManager(options);
            services.AddSingleton<ISessionManager>(manager);
            services.AddSingleton<IAssistantFeature>(manager);
            return services;
        }
    }
}
