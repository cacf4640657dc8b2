/*
 * Sends progress signals for one publish run through the injected send delegate: one on every Step
 * call, one per interval from a background loop started by Start, and a final one from Finish
 * carrying the outcome. All mutable state is guarded by _gate. Requests are built under the lock
 * and sent outside it on thread-pool tasks. After Finish the loop is cancelled and later step or
 * periodic signals are dropped. A failed send is caught, and only the first such failure is
 * logged.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeFen.Connect.Core
{
    // Meldt de voortgang van een publicatie: bij elke nieuwe stap, op een vaste tussentijd en bij
    // het einde. Een mislukt signaal houdt het publiceren niet op.
    public sealed class PublishRunSignal
    {
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(1);

        private readonly Func<PublishSignalRequest, CancellationToken, Task> _send;
        private readonly TimeSpan _interval;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly PublishStepTimes _times;
        /// <summary>
        /// Cancelled by Finish. It ends the pending delay in LoopAsync and the loop's while test.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly object _gate = new object();
        private readonly string _runId;
        private readonly string _startedAt;
        private string _modelId;
        private string _modelName;
        private bool _finished;
        /// <summary>
        /// Changed with Interlocked because sends run concurrently on separate thread-pool tasks.
        /// </summary>
        private int _failures;

        public PublishRunSignal(Func<PublishSignalRequest, CancellationToken, Task> send, string modelId, string modelName,
                                TimeSpan? interval = null, Func<TimeSpan, CancellationToken, Task> delay = null,
                                Func<DateTime> clock = null)
        {
            // A fresh id per instance, sent in every signal so that all signals of one run share
            // it.
            _runId = Guid.NewGuid().ToString();
            _send = send;
            _interval = interval ?? DefaultInterval;
            // The default is Task.Delay, which throws OperationCanceledException when _stop is
            // cancelled; LoopAsync treats that as the normal exit.
            _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
            _times = new PublishStepTimes(clock);
            _modelId = string.IsNullOrWhiteSpace(modelId) ? null : modelId;
            _modelName = Trim(modelName);
            Func<DateTime> now = clock ?? (() => DateTime.UtcNow);
            // Formatted as UTC text with a trailing Z. An injected clock's value is formatted as
            // given, whatever its Kind.
            _startedAt = now().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public void Start(int step)
        {
            Step(step);
            // The loop task is not awaited; LoopAsync catches its own delay and send failures.
            Task.Run(() => LoopAsync());
        }

        public void Step(int step)
        {
            lock (_gate)
            {
                if (_finished)
                    return;
                // Enter closes the running step's timer and returns that step's number, or 0 on
                // the first call, so a log line appears only once a step has ended. For example,
                // Step(2) after Step(1) logs step 1, exporteren.
                int done = _times.Enter(step);
                if (done > 0)
                    ConnectLog.Info("stappen", "Stap " + done + " (" + PublishStepTimes.Names[done - 1] + ") klaar: " + _times.Text());
            }
            // Sent outside the lock. The task is ignored, so Step does not wait for the network.
            Fire(null);
        }

        public void SetModel(string id, string name)
        {
            lock (_gate)
            {
                // A blank value keeps the earlier id or name instead of clearing it.
                _modelId = string.IsNullOrWhiteSpace(id) ? _modelId : id;
                _modelName = string.IsNullOrWhiteSpace(name) ? _modelName : Trim(name);
            }
        }

        public Task Finish(string outcome)
        {
            lock (_gate)
            {
                if (_finished)
                    return Task.CompletedTask;
                // Once set, later Step calls and periodic sends do nothing, and a second Finish
                // returns a completed task without sending.
                _finished = true;
                ConnectLog.Info("stappen", "Publicatie " + outcome + ": " + _times.Text());
            }
            // The loop is cancelled before sending. The final signal still goes out because
            // SendAsync only drops signals without an outcome.
            _stop.Cancel();
            // Unlike Step, the caller gets this task and can await the final signal.
            return Fire(outcome);
        }

        private async Task LoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await _delay(_interval, _stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A delay failure other than cancellation is logged and also ends the loop, so
                    // no further periodic signals follow.
                    ConnectLog.Error("voortgang", ex);
                    break;
                }
                // Checked again because Finish may have cancelled during the delay.
                if (!_stop.IsCancellationRequested)
                    await SendAsync(null).ConfigureAwait(false);
            }
        }

        private Task Fire(string outcome)
        {
            return Task.Run(() => SendAsync(outcome));
        }

        private async Task SendAsync(string outcome)
        {
            try
            {
                PublishSignalRequest request;
                lock (_gate)
                {
                    // A step or periodic signal arriving after Finish is dropped; only the final
                    // signal, which has an outcome, passes.
                    if (_finished && outcome == null)
                        return;
                    // Step is at least 1, so a signal sent before any step was entered still
                    // reports step 1. StepSeconds is the rounded snapshot up to the current step.
                    request = new PublishSignalRequest
                    {
                        RunId = _runId,
                        ModelId = _modelId,
                        ModelName = _modelName,
                        Step = Math.Max(_times.Current, 1),
                        StartedAt = _startedAt,
                        StepSeconds = _times.Snapshot(),
                        Outcome = outcome
                    };
                }
                // CancellationToken.None means Finish does not cut a send short.
                await _send(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Alleen de eerste mislukking komt in het log.
                if (Interlocked.Increment(ref _failures) == 1)
                    ConnectLog.Error("voortgang", ex, "Signaal niet verstuurd; het publiceren gaat door.");
            }
        }

        /// <summary>
        /// A blank name becomes "Model" and a longer one is cut to 200 characters; for example, a
        /// 250-character name keeps its first 200.
        /// </summary>
        private static string Trim(string name)
        {
            string trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0)
                return "Model";
            return trimmed.Length > 200 ? trimmed.Substring(0, 200) : trimmed;
        }
    }
}
