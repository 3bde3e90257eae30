/*
 * Exercises engine-level helpers against the Engine frame loop: behaviour lifetime hooks, the
 * single-instance component lookup, the logger factory's rolling file and its cleanup, the
 * per-frame action queue, web link checks and the defusing of untrusted text. Each test builds
 * components with Make<T> from EngineTest, advances with Engine.Frame or ends the run with
 * Engine.Reset, then inspects state. Assertions sit on both sides of a frame because
 * Object.Destroy takes effect only when a frame is processed.
 */
using System;
using System.IO;
using System.Linq;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using Microsoft.Extensions.Logging;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    public class EngineBaseTests : EngineTest
    {
        private sealed class Probe : StrictMonoBehaviour { }

        /// <summary>
        /// The private OnDestroy declared with new hides any base OnDestroy, so this probe checks
        /// that disposal, cancellation and EnabledEx still follow destruction when a subclass
        /// replaces that method.
        /// </summary>
        private sealed class HidingProbe : StrictMonoBehaviour
        {
            public bool Destroyed;
            private new void OnDestroy() => Destroyed = true;
        }

        private sealed class Disposable : IDisposable
        {
            public int Count;
            public void Dispose() => Count++;
        }

        [Fact]
        public void DisposeWithAndTokenEndWithTheBehaviourEvenWhenOnDestroyIsHidden()
        {
            var probe = Make<HidingProbe>();
            var resource = new Disposable();
            // DisposeWith returns the instance it was given, so it can be used inline.
            Assert.Same(resource, resource.DisposeWith(probe));
            // The token is taken before destruction so it can still be inspected once the
            // behaviour is gone.
            var token = probe.CancellationToken;
            Assert.True(probe.EnabledEx);

            Object.Destroy(probe.gameObject);
            // Destroy is deferred: nothing is disposed until Engine.Frame processes it.
            Assert.Equal(0, resource.Count);
            Engine.Frame();

            Assert.True(probe.Destroyed);
            Assert.Equal(1, resource.Count);
            Assert.True(token.IsCancellationRequested);
            Assert.False(probe.EnabledEx);
        }

        [Fact]
        public void SingleInstanceRegistryFindsRegisteredSearchesCreatesAndDropsStaleEntries()
        {
            var caller = Make<Probe>();
            // With no instance anywhere the lookup returns null, or throws
            // InvalidOperationException when requireInstance is set.
            Assert.Null(caller.GetSingleInstanceComponent<PendingActionsControl>(false, false, logUnavailable: false));
            Assert.Throws<InvalidOperationException>(() => caller.GetSingleInstanceComponent<PendingActionsControl>(false, false, requireInstance: true));

            var inactive = Make<PendingActionsControl>();
            inactive.gameObject.SetActive(false);
            // A deactivated instance is not found unless includeInactive is set;
            // forceActiveInHierarchy then reactivates its object.
            Assert.Null(caller.GetSingleInstanceComponent<PendingActionsControl>(false, false, logUnavailable: false));
            var found = caller.GetSingleInstanceComponent<PendingActionsControl>(false, false, includeInactive: true, forceActiveInHierarchy: true);
            Assert.Same(inactive, found);
            Assert.True(found.gameObject.activeInHierarchy);

            // DestroyImmediate destroys the earlier result at once, so the lookup must not hand it
            // back and creates a new component parented under the caller; the final default lookup
            // returning that same component shows it was registered.
            Object.DestroyImmediate(found.gameObject);
            var created = caller.GetSingleInstanceComponent<PendingActionsControl>(createAsChildIfMissing: true);
            Assert.NotSame(found, created);
            Assert.Same(caller.transform, created.transform.parent);
            Assert.Same(created, caller.GetSingleInstanceComponent<PendingActionsControl>());
        }

        [Fact]
        public void LoggerFactoryWritesConsoleAndRollingFileAndSweepsLegacyLogs()
        {
            Directory.CreateDirectory(LoggerFactoryControl.LogDirectory);
            // One file has the legacy name the sweep deletes; the other shares the dc- prefix but
            // must survive.
            var legacy = Path.Combine(LoggerFactoryControl.LogDirectory, "dc-2024-01-31.log");
            var kept = Path.Combine(LoggerFactoryControl.LogDirectory, "dc-notes.log");
            File.WriteAllText(legacy, "old");
            File.WriteAllText(kept, "other");

            // Running the logging assembly's BeforeSceneLoad initializers creates the factory;
            // without it GetLogger throws, as the next test shows.
            Engine.RunInitializers(new[] { typeof(LoggerFactoryControl).Assembly }, RuntimeInitializeLoadType.BeforeSceneLoad);
            var reporter = Make<VersionReporterControl>();
            reporter.GetLogger().LogInformation("hello {Who}", "file");
            Assert.True(File.Exists(Path.Combine(DataFolder, "logsettings.json")));

            Engine.Reset();
            // Exactly one file must match dc2*.log; both seeded files start with dc- and so fall
            // outside that pattern.
            var written = Directory.GetFiles(LoggerFactoryControl.LogDirectory, "dc2*.log").Single();
            var text = File.ReadAllText(written);
            // VersionReporterControl is expected to have logged the current version line on its
            // own.
            Assert.Contains("Current version: " + Application.version, text);
            Assert.Contains("hello file", text);
            Assert.False(File.Exists(legacy));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void GetLoggerWithoutFactoryThrows()
        {
            Assert.Throws<InvalidOperationException>(() => Make<Probe>().GetLogger());
        }

        [Fact]
        public void PendingActionsRunOnePerFrameAndAreDroppedOnDestroy()
        {
            var pending = Make<PendingActionsControl>();
            var ran = 0;
            // Each frame runs one queued action, so ran goes 1 then 2; after the deferred Destroy,
            // two more frames end with ran at 3.
            pending.Enqueue(() => ran++);
            pending.Enqueue(() => ran++);
            pending.Enqueue(() => ran++);
            Engine.Frame();
            Assert.Equal(1, ran);
            Engine.Frame();
            Assert.Equal(2, ran);
            Object.Destroy(pending);
            Engine.Frame();
            Engine.Frame();
            Assert.Equal(3, ran);
            Assert.Throws<ArgumentNullException>(() => pending.Enqueue(null));
        }

        /// <summary>
        /// The host is lowercased and the space percent-encoded; a javascript: scheme, a leading
        /// space and a relative path are all refused, giving null from ForPrompt and an empty
        /// string from Display.
        /// </summary>
        [Theory]
        [InlineData("https://Example.com/a b", true, "https://example.com/a%20b")]
        [InlineData("javascript:alert(1)", false, null)]
        [InlineData(" https://example.com", false, null)]
        [InlineData("/relative", false, null)]
        public void LinksAreOnlyAbsoluteWebAddresses(string url, bool accepted, string normalized)
        {
            Assert.Equal(accepted, WebLink.IsWeb(url));
            Assert.Equal(normalized, LinkRoute.ForPrompt(url));
            Assert.Equal(accepted ? normalized : "", WebLink.Display(url));
            // The 20-character prefix plus MaxLength letters exceeds the cap, so even a
            // well-formed https address is refused.
            Assert.False(WebLink.IsWeb("https://example.com/" + new string('a', WebLink.MaxLength)));
        }

        [Fact]
        public void UntrustedTextIsDefusedNotRemoved()
        {
            // Angle brackets become single angle quotation marks so the tag is shown rather than
            // applied, and the zero-width space is removed.
            Assert.Equal("‹size=99›X", UntrustedText.ForRichText("<size=99>X\u200B"));
            // The line separator and the bell character are dropped while the plain newline stays.
            Assert.Equal("a\nb", UntrustedText.StripInvisible("a\u2028\n\u0007b"));
            Assert.Equal("ab", UntrustedText.StripInvisible("a\nb", keepLineBreaks: false));
            Assert.Equal("<null>", RichTextSafe.LogValue(null));
            // The 20-character limit is measured after removing zero-width spaces, and no fragment
            // of the color tag may survive the cut.
            var shown = RichTextSafe.Text("<color=red>" + new string('x', 100), 20);
            Assert.DoesNotContain("<c", shown, StringComparison.Ordinal);
            Assert.EndsWith(RichTextSafe.Ellipsis, shown);
            Assert.True(shown.Replace("\u200B", "").Length <= 20);
        }
    }
}
