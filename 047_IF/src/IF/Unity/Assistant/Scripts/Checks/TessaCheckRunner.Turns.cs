using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.Assistant.Scripts.Checks
{
    /// <summary>The half of the runner that speaks a check's turns and waits for Tessa's replies.</summary>
    public sealed partial class TessaCheckRunner
    {
        /// <summary>
        /// One run of a check in a fresh session: each turn is sent through the chat pipeline and its reply, tool
        /// calls and skill routes recorded. A turn cut short by a rate limit or a cold start is retried as
        /// <see cref="BackendRetryDelay"/> says; any other failure ends the run with <see cref="TessaCheckRecord.Error"/>.
        /// </summary>
        private IEnumerator RunOne(TessaCheck check, TessaCheckRecord record)
        {
            var started = Time.realtimeSinceStartupAsDouble;
            record.Service = ServiceUnderUser();
            if (check.NeedsService && record.Service == null)
            {
                yield break;
            }

            yield return NewSession(record);
            lock (_gate) { _calls = record.Error == null ? new List<TessaToolCall>() : null; }
            _capture.Take();

            for (var i = 0; i < check.Turns.Count && record.Error == null; i++)
            {
                lock (_gate) { _turn = i + 1; }
                _capture.BeginTurn(i + 1);
                record.TurnsSent.Add(check.Turns[i]);
                for (var retries = 0; ; retries++)
                {
                    string reply = null, error = null;
                    yield return Turn(check.Turns[i], (r, e) => { reply = r; error = e; });
                    if (error == null)
                    {
                        record.Answers.Add(reply);
                        break;
                    }

                    var delay = BackendRetryDelay(error, retries);
                    if (delay == null)
                    {
                        record.Error = IsThrottled(error) ? ThrottledPrefix + error : error;
                        break;
                    }

                    if (IsThrottled(error))
                    {
                        _pace.OnRefusedAndRetrying();
                    }
                    yield return new WaitForSecondsRealtime((float)delay.Value.TotalSeconds);
                }
            }

            lock (_gate)
            {
                if (_calls != null) { record.ToolCalls.AddRange(_calls); }
                _calls = null;
            }
            _capture.Stop();
            record.Routes.AddRange(_capture.Take());
            record.Seconds = Time.realtimeSinceStartupAsDouble - started;
        }

        /// <summary>Sends one turn and reports (reply, null) or (null, error) once it has ended.</summary>
        private IEnumerator Turn(string text, Action<string, string> ended)
        {
            string reply = null, error = null;
            UnityAction<string> onReply = r => reply = r;
            UnityAction<string> onError = e => error = e;
            _controller.OnProcessedEvent.AddListener(onReply);
            _controller.OnErrorEvent.AddListener(onError);
            try
            {
                _controller.Process(text);
                var deadline = Time.realtimeSinceStartupAsDouble + TurnTimeout.TotalSeconds;
                // The turn has ended once the controller has nothing in hand; errors reach listeners a frame later.
                while (reply == null && error == null && (_controller.IsProcessing || _controller.QueueCount > 0)
                       && Time.realtimeSinceStartupAsDouble < deadline)
                {
                    yield return null;
                }

                if (reply == null && error == null && (_controller.IsProcessing || _controller.QueueCount > 0))
                {
                    _controller.StopAll();
                    ended(null, "Tessa did not finish the turn within " + TurnTimeout.TotalMinutes + " minutes");
                    yield break;
                }

                // A turn that ends without a reply may still report its error: wait a moment for it.
                var grace = Time.realtimeSinceStartupAsDouble + NoReplyGrace.TotalSeconds;
                while (error == null && string.IsNullOrWhiteSpace(reply) && Time.realtimeSinceStartupAsDouble < grace)
                {
                    yield return null;
                }

                ended(error == null && !string.IsNullOrWhiteSpace(reply) ? reply : null, error ?? (string.IsNullOrWhiteSpace(reply) ? NoReplyError : null));
            }
            finally
            {
                _controller.OnProcessedEvent.RemoveListener(onReply);
                _controller.OnErrorEvent.RemoveListener(onError);
            }
        }

        /// <summary>Starts a fresh chat session and waits until it is cleared; a record gets the error when it is not.</summary>
        private IEnumerator NewSession(TessaCheckRecord record)
        {
            var cleared = false;
            Action onCleared = () => cleared = true;
            _controller.SessionCleared += onCleared;
            try
            {
                _controller.StartNewSession();
                var deadline = Time.realtimeSinceStartupAsDouble + SessionTimeout.TotalSeconds;
                while (!cleared && Time.realtimeSinceStartupAsDouble < deadline)
                {
                    yield return null;
                }
            }
            finally
            {
                _controller.SessionCleared -= onCleared;
            }

            if (!cleared && record != null)
            {
                record.Error = "A fresh chat session did not start within " + SessionTimeout.TotalSeconds + " seconds";
            }
        }
    }
}
