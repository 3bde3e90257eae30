// Stand-in for the Unity engine's Microphone: one default device recording into a clip as frame time passes. What
// it "hears" is what Hear() queued (silence otherwise), so speech can be fed to the program in runs and tests.
using System;
using System.Collections.Concurrent;

namespace UnityEngine
{
    public static class Microphone
    {
        private static readonly ConcurrentQueue<float> Heard = new ConcurrentQueue<float>();
        private static AudioClip _clip;
        private static bool _loop;
        private static double _startedAt;
        private static int _written;

        public static string[] devices => new[] { "Stand-in microphone" };

        /// <summary>Queues samples the microphone picks up next (after them, silence).</summary>
        public static void Hear(float[] samples) { foreach (var s in samples) Heard.Enqueue(s); }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _loop = loop;
            _startedAt = Time.unscaledTimeAsDouble;
            _written = 0;
            return _clip;
        }

        public static void End(string deviceName) => _clip = null;

        public static bool IsRecording(string deviceName) { Advance(); return _clip != null; }

        public static int GetPosition(string deviceName)
        {
            Advance();
            return _clip == null ? 0 : _written % _clip.samples;
        }

        private static void Advance()
        {
            if (_clip == null) return;
            var due = (int)Math.Min(int.MaxValue, (Time.unscaledTimeAsDouble - _startedAt) * _clip.frequency);
            if (!_loop) due = Math.Min(due, _clip.samples);
            if (due <= _written) return;
            var chunk = new float[due - _written];
            for (var i = 0; i < chunk.Length; i++) chunk[i] = Heard.TryDequeue(out var s) ? s : 0f;
            _clip.SetData(chunk, _written % _clip.samples);
            _written = due;
            if (!_loop && _written >= _clip.samples) _clip = null;
        }
    }
}
