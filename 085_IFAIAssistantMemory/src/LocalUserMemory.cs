/*
 * Keeps facts about the user in one JSON file and lets the model save and look them up through a
 * tool. LocalUserMemory holds the facts in a lock-guarded list; LoadAsync replaces that list from
 * the file, and RememberAsync appends to it and writes the whole list back. MemoryTool reloads
 * before each recall and, before a save, asks the user through the consent broker, keeping a yes
 * for ConsentTtl. AddLocalUserMemory builds the options once and shares one LocalUserMemory
 * between the service and the tool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Consent;
using IF.AI.Assistant.Abstractions.Memory;
using IF.AI.Assistant.Core.Localization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace IF.AI.Assistant.Memory.Local
{
    public sealed class LocalUserMemoryOptions
    {
        /// <summary>How long the user's "yes, save it" holds before the next save asks again.</summary>
        public TimeSpan ConsentTtl { get; set; } = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Its folder is created on the first save.
        /// </summary>
        public string FilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ifa", "memory", "user.json");
    }

    /// <summary>Facts about the user in a JSON file; the newest fact for a key comes first.</summary>
    public sealed class LocalUserMemory : IUserMemory
    {
        private readonly LocalUserMemoryOptions _options;
        private readonly object _gate = new object();
        /// <summary>
        /// Facts in the order they were added, so the last one for a key is the newest; every read
        /// and replacement of this list happens under _gate.
        /// </summary>
        private List<UserFact> _facts = new List<UserFact>();

        public LocalUserMemory(LocalUserMemoryOptions options) { _options = options; }

        public async Task LoadAsync(CancellationToken cancellationToken)
        {
            // With no file yet, the current list stays as it is.
            if (!File.Exists(_options.FilePath)) return;
            var json = await File.ReadAllTextAsync(_options.FilePath, cancellationToken).ConfigureAwait(false);
            // The list is replaced wholesale by the file's content; a file holding JSON null gives
            // an empty list.
            lock (_gate) _facts = JsonConvert.DeserializeObject<List<UserFact>>(json) ?? new List<UserFact>();
        }

        public IEnumerable<UserFact> Recall(string key)
        {
            // Keys match case-insensitively and Reverse puts the newest first: after remembering
            // name=A then Name=B, Recall("NAME") gives B, A. ToList copies the result so callers
            // enumerate it outside the lock.
            lock (_gate) return _facts.Where(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)).Reverse().ToList();
        }

        public async Task RememberAsync(string key, string content, CancellationToken cancellationToken)
        {
            string json;
            lock (_gate)
            {
                _facts.Add(new UserFact { Key = key, Content = content });
                // Serializing inside the lock captures a consistent snapshot; the slower file
                // write then runs outside it, and each save rewrites the file with every fact.
                json = JsonConvert.SerializeObject(_facts);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_options.FilePath));
            await File.WriteAllTextAsync(_options.FilePath, json, cancellationToken).ConfigureAwait(false);
        }
    }

    public sealed class MemoryParameters
    {
        [Description("remember or recall")] public string Action { get; set; }
        [Description("What the fact is about, e.g. name")] public string Key { get; set; }
        [Description("The fact to remember")] public string Content { get; set; }
    }

    /// <summary>Remember (after the user confirms, a yes lasting ConsentTtl) or recall facts about the user.</summary>
    public sealed class MemoryTool : ToolBase<MemoryParameters>
    {
        private readonly IUserMemory _memory;
        private readonly IConsentBroker _consent;
        private readonly TimeSpan _ttl;
        /// <summary>
        /// MinValue makes the first save ask.
        /// </summary>
        private DateTime _grantedUntil = DateTime.MinValue;

        public MemoryTool(IUserMemory memory, IConsentBroker consent, TimeSpan ttl) { _memory = memory; _consent = consent; _ttl = ttl; }

        public override string Name => "Memory";
        public override string Description => "Remember a fact about the user for later conversations, or recall facts by key.";

        public override async Task<ToolResult> ExecuteAsync(MemoryParameters parameters, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(parameters?.Key)) return ToolResult.Failure("A key is needed.");
            // Any action other than "remember", including a missing one, is handled as a recall.
            if (!string.Equals(parameters.Action, "remember", StringComparison.OrdinalIgnoreCase))
            {
                // Reloading first picks up facts written to the file since the last read.
                await _memory.LoadAsync(cancellationToken).ConfigureAwait(false);
                var facts = _memory.Recall(parameters.Key).Select(f => f.Content).ToList();
                return ToolResult.Success(facts.Count == 0 ? "Nothing remembered for " + parameters.Key + "." : string.Join("\n", facts));
            }
            // With the default 30 minutes, a yes at 10:00 lets saves until 10:30 skip the
            // question, and a save at 10:31 asks again. A no leaves the window closed.
            if (DateTime.UtcNow >= _grantedUntil)
            {
                // A PersonaConsentBroker gets a worded question naming the key and content; any
                // other broker gets a generic request; with no broker the answer counts as no and
                // nothing is saved.
                var yes = _consent is PersonaConsentBroker broker
                    ? await broker.ConfirmMemoryAsync($"Remember that your {parameters.Key} is \"{parameters.Content}\"?", parameters.Content, cancellationToken).ConfigureAwait(false)
                    : _consent != null && await _consent.RequestAsync(new ConsentRequest { Purpose = "Save to memory", PayloadPreview = parameters.Content }, cancellationToken).ConfigureAwait(false);
                if (!yes) return ToolResult.Failure("The user did not want this saved.");
                _grantedUntil = DateTime.UtcNow + _ttl;
            }
            await _memory.RememberAsync(parameters.Key, parameters.Content, cancellationToken).ConfigureAwait(false);
            return ToolResult.Success("Saved.");
        }
    }

    public static class LocalUserMemoryServiceCollectionExtensions
    {
        public static IServiceCollection AddLocalUserMemory(this IServiceCollection services, Action<LocalUserMemoryOptions> configure = null)
        {
            var options = new LocalUserMemoryOptions();
            configure?.Invoke(options);
            var memory = new LocalUserMemory(options);
            services.AddSingleton<IUserMemory>(memory);
            // GetService returns null when no consent broker is registered, so the tool is still
            // built; ConsentTtl is read here, after configure has run.
            services.AddSingleton<ITool>(sp => new MemoryTool(memory, sp.GetService<IConsentBroker>(), options.ConsentTtl));
            return services;
        }
    }
}
