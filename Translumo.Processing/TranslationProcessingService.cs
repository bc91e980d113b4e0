/*
 * Runs a voice-to-subtitle session. Captured game-audio utterances arrive through a callback and
 * are sent to a relay session service, together with the last few source lines as context. An
 * accepted translation is shown as a subtitle, spoken through the current text-to-speech engine
 * and added to that context. Start checks the account state, resets the per-session sequence
 * watermarks, and launches a ticket prewarm and a 500 ms monitor that auto-clears subtitles and
 * pauses after inactivity. Sequence numbers from the capture service decide which results are
 * stale, so a reset, stop or source change silently drops in-flight work. Configuration and
 * blocked-session events restart capture, swap the speech engine or stop the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Translumo.Infrastructure;
using Translumo.Infrastructure.Fennovex;
using Translumo.Infrastructure.Language;
using Translumo.Processing.Audio;
using Translumo.Processing.Configuration;
using Translumo.Processing.Interfaces;
using Translumo.TTS;
using Translumo.TTS.Engines;
using Translumo.Translation.Configuration;

namespace Translumo.Processing
{
    public class TranslationProcessingService : IProcessingService, IDisposable
    {
        /// <summary>
        /// Number of recent source lines kept and sent as context with each relay request;
        /// PushContextLine evicts the oldest once this is reached.
        /// </summary>
        private const int MaxContextLines = 3;

        private readonly IChatTextMediator _chatTextMediator;
        /// <summary>
        /// Guards _ttsEngine, which a TTS setting change can replace and dispose while a callback
        /// is speaking.
        /// </summary>
        private readonly Object _ttsLock = new Object();
        /// <summary>
        /// Guards _recentContextLines, which concurrent utterance callbacks read and append to.
        /// </summary>
        private readonly Object _contextLock = new Object();
        private readonly TtsFactory _ttsFactory;
        private readonly TtsConfiguration _ttsConfiguration;
        private readonly LanguageService _languageService;
        private readonly FennovexSessionService _fennovexSession;
        private readonly ILogger<TranslationProcessingService> _logger;
        private readonly GameAudioCaptureService _audioCaptureService;
        /// <summary>
        /// Allows at most 4 utterances inside a relay call at once; further callbacks wait
        /// asynchronously in WaitAsync.
        /// </summary>
        private readonly SemaphoreSlim _audioProcessingSemaphore = new SemaphoreSlim(4, 4);
        private readonly Queue<string> _recentContextLines = new Queue<string>(MaxContextLines);

        private ITTSEngine _ttsEngine;
        private TranslationConfiguration _translationConfiguration;
        private TextProcessingConfiguration _textProcessingConfiguration;
        private CancellationTokenSource _ctSource;
        /// <summary>
        /// UTC ticks of the last displayed subtitle, or of Start; the monitor compares it with
        /// AutoClearTextsDelayMs. Read and written through Interlocked because callbacks and the
        /// monitor run on different threads.
        /// </summary>
        private long _lastTranslatedTextTicks;
        /// <summary>
        /// Used only for the inactivity auto-pause check against AfkIdlePauseSeconds.
        /// </summary>
        private long _lastSpeechActivityTicks;
        /// <summary>
        /// Highest capture sequence number whose result has been shown; results with a smaller
        /// number arrive too late and are dropped.
        /// </summary>
        private long _latestDisplayedVoiceSeq;
        /// <summary>
        /// Capture sequence number at the last reset; any utterance numbered at or below it belongs
        /// to an earlier session.
        /// </summary>
        private long _sessionMinVoiceSeq;
        /// <summary>
        /// 0 or 1 flag so that a run of non-blocking relay errors is shown to the user once;
        /// cleared by the next displayed subtitle and by Start.
        /// </summary>
        private int _voiceErrorReported;

        public TranslationProcessingService(
            IChatTextMediator chatTextMediator,
            TtsFactory ttsFactory,
            TtsConfiguration ttsConfiguration,
            TranslationConfiguration translationConfiguration,
            TextProcessingConfiguration textConfiguration,
            LanguageService languageService,
            FennovexSessionService fennovexSession,
            ILogger<TranslationProcessingService> logger)
        {
            _logger = logger;
            _languageService = languageService;
            _chatTextMediator = chatTextMediator;
            _translationConfiguration = translationConfiguration;
            _ttsFactory = ttsFactory;
            _ttsConfiguration = ttsConfiguration;
            // The first engine is built from the current settings;
            // TtsConfigurationOnPropertyChanged replaces it later.
            _ttsEngine = ttsFactory.CreateTtsEngine(ttsConfiguration);
            _textProcessingConfiguration = textConfiguration;
            _fennovexSession = fennovexSession;
            // Each utterance the capture service produces is delivered to
            // OnVoiceUtteranceCapturedAsync with its WAV bytes, speaker id and sequence number.
            _audioCaptureService = new GameAudioCaptureService(OnVoiceUtteranceCapturedAsync, _logger);

            _translationConfiguration.VoiceTranslationEnabled = true;

            // These three subscriptions are the ones Dispose removes.
            _translationConfiguration.PropertyChanged += TranslationConfigurationOnPropertyChanged;
            _ttsConfiguration.PropertyChanged += TtsConfigurationOnPropertyChanged;
            _fennovexSession.TranslationBlocked += OnFennovexTranslationBlocked;
        }

        public event EventHandler ProcessingStateChanged;
        /// <summary>
        /// Running means a token source exists and has not been cancelled. A stop cancels the
        /// source without nulling it, while a failed Start nulls it.
        /// </summary>
        public bool IsStarted { get { return _ctSource != null && !_ctSource.IsCancellationRequested; } }

        public void StartProcessing()
        {
            if (IsStarted)
            {
                return;
            }

            // Account checks run before any state is touched, so a refused start changes nothing
            // except posting the message.
            if (!ValidateSessionBeforeStart(out var startError))
            {
                _chatTextMediator.SendText(startError, false);
                return;
            }

            _translationConfiguration.VoiceTranslationEnabled = true;
            _voiceErrorReported = 0;
            ResetVoiceSessionState();
            // Both idle clocks start at now so the monitor does not auto-clear or auto-pause on
            // its first tick because of old timestamps.
            var now = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref _lastTranslatedTextTicks, now);
            Interlocked.Exchange(ref _lastSpeechActivityTicks, now);
            // The source left cancelled by an earlier stop is disposed only here, when it is
            // replaced.
            _ctSource?.Dispose();
            _ctSource = new CancellationTokenSource();

            try
            {
                _audioCaptureService.StrictVoiceFilter = _translationConfiguration.StrictVoiceFilter;
                _audioCaptureService.Start(
                    _translationConfiguration.AudioSourceType,
                    _translationConfiguration.AudioDeviceId,
                    _translationConfiguration.TargetProcessId,
                    _translationConfiguration.TargetProcessName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start audio capture");
                // Cancelling and nulling the source makes IsStarted false, so a failed start
                // leaves the service stopped and raises no state event.
                _ctSource.Cancel();
                _ctSource.Dispose();
                _ctSource = null;
                _chatTextMediator.SendText("Failed to start audio capture: " + ex.Message, false);
                return;
            }

            var ct = _ctSource.Token;
            // Both loops watch ct themselves; passing CancellationToken.None to Task.Run only
            // ensures the delegates are started.
            Task.Run(() => PrewarmTicketSafeAsync(ct), CancellationToken.None);
            Task.Run(() => MonitorVoiceSessionAsync(ct), CancellationToken.None);
            _chatTextMediator.SendText("Voice subtitle translation started", TextTypes.Status);
            ProcessingStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The capture area is ignored; one-shot processing only posts a status line in this voice
        /// mode.
        /// </summary>
        public void ProcessOnce(RectangleF captureArea)
        {
            _chatTextMediator.SendText("Gamers Translate runs in real-time Voice-to-Subtitle mode.", TextTypes.Status);
        }

        public void StopProcessing()
        {
            // A user stop posts a status message, not an error.
            StopProcessingInternal("Translation finished", isError: false);
        }

        public void ResetSession()
        {
            // Moving the sequence watermarks to the current capture number makes any in-flight
            // utterance count as old, so it is not displayed after the clear.
            ResetVoiceSessionState();
            _chatTextMediator.ClearTexts();
            _logger.LogInformation("Voice session reset: speakers, dialogue context and pending subtitles cleared.");
        }

        private bool ValidateSessionBeforeStart(out string message)
        {
            // Checks run in this order and the first failing one supplies the message: not
            // connected, update required, maintenance, suspended, then a balance of 0 or less.
            if (!_fennovexSession.IsConnected)
            {
                message = "Connect your Fennovex account in Settings -> Account & Plan to start voice translation.";
                return false;
            }

            if (_fennovexSession.IsUpdateRequired)
            {
                // For a required update the session's own last error text is shown.
                message = _fennovexSession.LastErrorMessage;
                return false;
            }

            if (_fennovexSession.IsMaintenanceMode)
            {
                message = string.IsNullOrWhiteSpace(_fennovexSession.MaintenanceMessage)
                    ? "Fennovex translation relay is temporarily in maintenance mode."
                    : _fennovexSession.MaintenanceMessage;
                return false;
            }

            if (_fennovexSession.IsSuspended)
            {
                message = "Your Fennovex account is suspended. Contact support on fennovex.example.";
                return false;
            }

            if (_fennovexSession.RemainingSeconds <= 0)
            {
                message = "Your translation time balance is 0. Click 'Buy time' in Settings -> Account & Plan.";
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Shared by user stop, inactivity pause, blocked session and failed capture restart;
        /// isError picks the Error or Status text type.
        /// </summary>
        private void StopProcessingInternal(string message, bool isError)
        {
            // Read before cancelling, so ProcessingStateChanged fires only when a running session
            // stops, not on repeated stops.
            var wasStarted = IsStarted;
            _audioCaptureService.Stop();

            try
            {
                // Cancel errors are swallowed so that a stop still resets state and posts its
                // message.
                _ctSource?.Cancel();
            }
            catch
            {
            }

            // Resetting after cancellation means any utterance still waiting on the semaphore or
            // the relay is dropped when it rechecks its sequence number.
            ResetVoiceSessionState();

            if (!string.IsNullOrWhiteSpace(message))
            {
                _chatTextMediator.SendText(message, isError ? TextTypes.Error : TextTypes.Status);
            }

            if (wasStarted)
            {
                ProcessingStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private async Task PrewarmTicketSafeAsync(CancellationToken ct)
        {
            try
            {
                // Requests a ticket early under the session token; cancellation is silent and
                // other failures are only logged as warnings.
                await _fennovexSession.EnsureValidTicketAsync(false, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (FennovexApiException ex)
            {
                _logger.LogWarning(ex, "Ticket prewarm failed with code {Code}", ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unexpected error during ticket prewarm");
            }
        }

        /// <summary>
        /// Автоочистка субтитров при простое и AFK-авто-пауза захвата.
        /// </summary>
        private async Task MonitorVoiceSessionAsync(CancellationToken ct)
        {
            // Latches after one clear, so subtitles are cleared once per idle period rather than
            // every 500 ms; it unlatches as soon as a newer subtitle makes the gap shorter than
            // the delay.
            bool clearedAfterIdle = false;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var now = DateTime.UtcNow.Ticks;

                if (_textProcessingConfiguration.AutoClearTexts)
                {
                    var lastTranslatedTextTicks = Interlocked.Read(ref _lastTranslatedTextTicks);
                    // Example: with AutoClearTextsDelayMs 5000 and the last subtitle at 12.0 s,
                    // the first tick at 17.0 s or later clears once; a subtitle at 18.0 s
                    // unlatches it for the next idle period.
                    var autoClearDelayTicks = TimeSpan.FromMilliseconds(_textProcessingConfiguration.AutoClearTextsDelayMs).Ticks;
                    if (!clearedAfterIdle && now - lastTranslatedTextTicks >= autoClearDelayTicks)
                    {
                        clearedAfterIdle = true;
                        _chatTextMediator.ClearTexts();
                    }
                    else if (now - lastTranslatedTextTicks < autoClearDelayTicks)
                    {
                        clearedAfterIdle = false;
                    }
                }

                // A value of 0 or less turns the inactivity pause off; the setting is re-read on
                // every tick.
                var afkPauseSeconds = _fennovexSession.AfkIdlePauseSeconds;
                if (afkPauseSeconds > 0)
                {
                    var lastSpeechTicks = Interlocked.Read(ref _lastSpeechActivityTicks);
                    // Activity is refreshed only by Start and by a displayed subtitle, so silence
                    // and fully filtered speech both count as inactivity.
                    if (now - lastSpeechTicks >= TimeSpan.FromSeconds(afkPauseSeconds).Ticks)
                    {
                        _logger.LogInformation("Auto-pausing voice capture after {IdleSeconds}s of inactivity.",
                            afkPauseSeconds);
                        // The minute count uses integer division: 300 s shows 5m, 90 s shows 1m
                        // and 30 s shows 0m. The stop cancels ct, and the loop also breaks at
                        // once.
                        StopProcessingInternal(
                            $"Voice capture paused after {afkPauseSeconds / 60}m of inactivity. Toggle translation hotkey to resume.",
                            isError: false);
                        break;
                    }
                }
            }
        }

        private void ResetVoiceSessionState()
        {
            _audioCaptureService.ResetSession();
            lock (_contextLock)
            {
                _recentContextLines.Clear();
            }
            // Both watermarks take the capture service's current number. Results for that number
            // or any earlier one are then rejected by IsFromPreviousSession, and newer ones
            // compete through _latestDisplayedVoiceSeq.
            var current = _audioCaptureService.CurrentSequence;
            Interlocked.Exchange(ref _sessionMinVoiceSeq, current);
            Interlocked.Exchange(ref _latestDisplayedVoiceSeq, current);
        }

        private async Task OnVoiceUtteranceCapturedAsync(byte[] wavBytes, int acousticSpeakerId, long sequenceId)
        {
            // Takes the current session's token; with no source the token is None, and the
            // IsStarted check below drops the utterance.
            var ct = _ctSource?.Token ?? CancellationToken.None;
            if (ct.IsCancellationRequested || !IsStarted)
            {
                return;
            }

            // Cheap early exit, before waiting on the semaphore, for utterances already overtaken
            // by a newer displayed result or left over from an earlier session.
            if (sequenceId < Interlocked.Read(ref _latestDisplayedVoiceSeq) || IsFromPreviousSession(sequenceId))
            {
                return;
            }

            var acquired = false;
            try
            {
                // WaitAsync throws OperationCanceledException if the session stops while waiting;
                // acquired then stays false, so finally does not release a slot it never took.
                await _audioProcessingSemaphore.WaitAsync(ct).ConfigureAwait(false);
                acquired = true;

                // Rechecked after the wait, since a stop, reset or newer display may have happened
                // while this callback was queued.
                if (ct.IsCancellationRequested || !IsStarted ||
                    sequenceId < Interlocked.Read(ref _latestDisplayedVoiceSeq) || IsFromPreviousSession(sequenceId))
                {
                    return;
                }

                // An unknown language falls back to the "en" code, for source and target alike.
                var sourceIso = _languageService.GetLanguageDescriptor(_translationConfiguration.TranslateFromLang)?.IsoCode ?? "en";
                var targetIso = _languageService.GetLanguageDescriptor(_translationConfiguration.TranslateToLang)?.IsoCode ?? "en";

                // A copy is taken under the lock, so later pushes by other callbacks do not change
                // the context sent with this request.
                var contextSnapshot = GetContextSnapshot();
                var response = await _fennovexSession
                    .TranslateSpeechAsync(wavBytes, sourceIso, targetIso, contextSnapshot, ct)
                    .ConfigureAwait(false);

                // A null response, no detected speech or an empty translation is dropped without a
                // message, as is any result whose session was reset during the relay call.
                if (response == null || !response.HasSpeech || string.IsNullOrWhiteSpace(response.TranslatedText)
                    || ct.IsCancellationRequested || IsFromPreviousSession(sequenceId))
                {
                    return;
                }

                // SpeechResultGuard may hide a result and returns the reason; hidden results are
                // only logged and update neither the context nor the idle clocks.
                if (!SpeechResultGuard.ShouldDisplay(response.OriginalText, response.TranslatedText,
                        response.Translated, sourceIso, targetIso, out var suppressionReason))
                {
                    _logger.LogInformation(
                        "Hid a relay result ({Reason}): original '{Original}', result '{Translated}'.",
                        suppressionReason, response.OriginalText, response.TranslatedText);
                    return;
                }

                // The original text is preferred for context, with the translation as fallback.
                // This runs before the ordering check below, so a result later dropped as out of
                // order still enters the context.
                PushContextLine(string.IsNullOrWhiteSpace(response.OriginalText) ? response.TranslatedText : response.OriginalText);

                long latestSeq;
                // Compare-and-swap loop that raises the displayed watermark to sequenceId unless a
                // newer one already won. Example: with 12 displayed, a late result for 11 returns
                // here; if 11 and 13 race, the loser of the exchange rereads, and 11 returns once
                // 13 is stored. An equal number passes the check.
                do
                {
                    latestSeq = Interlocked.Read(ref _latestDisplayedVoiceSeq);
                    if (sequenceId < latestSeq || IsFromPreviousSession(sequenceId))
                    {
                        return;
                    }
                } while (Interlocked.CompareExchange(ref _latestDisplayedVoiceSeq, sequenceId, latestSeq) != latestSeq);

                var speakerDisplayText = FormatSpeakerTranslation(response.TranslatedText, acousticSpeakerId);
                var nowTicks = DateTime.UtcNow.Ticks;
                // Clearing the flag lets the next non-blocking relay error be shown again.
                Interlocked.Exchange(ref _voiceErrorReported, 0);
                Interlocked.Exchange(ref _lastTranslatedTextTicks, nowTicks);
                Interlocked.Exchange(ref _lastSpeechActivityTicks, nowTicks);
                _chatTextMediator.SendText(speakerDisplayText, true);

                // Spoken under the lock so a TTS setting change cannot dispose and swap the engine
                // mid-call.
                lock (_ttsLock)
                {
                    _ttsEngine.SpeechText(response.TranslatedText);
                }

                try
                {
                    // This second notification pairs the original text (or the translation when
                    // the original is null) with the shown text; a failure is logged and does not
                    // affect the subtitle already sent.
                    _chatTextMediator.SendText(response.OriginalText ?? response.TranslatedText, speakerDisplayText);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to raise translated-with-original event");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (FennovexApiException ex)
            {
                _logger.LogWarning(ex, "Fennovex relay error ({Code}): {Message}", ex.ErrorCode, ex.Message);
                // Blocking codes post no message here. Other codes are shown once until a subtitle
                // is displayed again, and only while the service is running.
                if (!IsBlockingErrorCode(ex.ErrorCode) && Interlocked.Exchange(ref _voiceErrorReported, 1) == 0)
                {
                    if (IsStarted)
                    {
                        _chatTextMediator.SendText(ex.Message, false);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Game audio voice relay translation failed");
            }
            finally
            {
                if (acquired)
                {
                    _audioProcessingSemaphore.Release();
                }
            }
        }

        private void OnFennovexTranslationBlocked(object sender, FennovexTranslationStopEventArgs e)
        {
            // Ignored while stopped, so a blocked notice after a stop posts no error.
            if (!IsStarted)
            {
                return;
            }

            StopProcessingInternal(e.Message, isError: true);
        }

        private string[] GetContextSnapshot()
        {
            lock (_contextLock)
            {
                // An empty queue returns a shared empty array instead of allocating one.
                return _recentContextLines.Count == 0 ? Array.Empty<string>() : _recentContextLines.ToArray();
            }
        }

        private void PushContextLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            var trimmed = line.Trim();
            lock (_contextLock)
            {
                // Evicts the oldest lines first; with the limit of 3, pushing d onto [a, b, c]
                // leaves [b, c, d]. Blank lines were skipped above, and stored lines are trimmed.
                while (_recentContextLines.Count >= MaxContextLines)
                {
                    _recentContextLines.Dequeue();
                }

                _recentContextLines.Enqueue(trimmed);
            }
        }

        private bool IsFromPreviousSession(long sequenceId)
        {
            // Inclusive: the number current at the last reset also counts as old. Example: after a
            // reset at 40, sequence 40 is dropped and 41 is accepted.
            return sequenceId <= Interlocked.Read(ref _sessionMinVoiceSeq);
        }

        private string FormatSpeakerTranslation(string translation, int speakerId)
        {
            // With speaker detection off, the translation is shown as is, without the speaker tag.
            if (!_translationConfiguration.SpeakerDetectionEnabled)
            {
                return translation;
            }

            var target = _translationConfiguration.TranslateToLang;
            if (target == Languages.Bengali)
            {
                // Both forms start with a machine-readable [SPK:n] tag followed by a visible
                // label; for example, speaker 2 with a non-Bengali target gives "[SPK:2]Speaker 2:
                // text".
                return $"[SPK:{speakerId}]স্পিকার {ToBengaliDigit(speakerId)}: {translation}";
            }

            return $"[SPK:{speakerId}]Speaker {speakerId}: {translation}";
        }

        private static string ToBengaliDigit(int number)
        {
            // Ids 1 to 4 map to single Bengali-script digit characters; any other id, such as 0 or
            // 7, falls back to number.ToString().
            return number switch
            {
                1 => "১",
                2 => "২",
                3 => "৩",
                4 => "৪",
                _ => number.ToString()
            };
        }

        private static bool IsBlockingErrorCode(string code)
        {
            // The comparison is case-insensitive; a null code becomes empty and counts as
            // non-blocking.
            var normalized = (code ?? string.Empty).ToUpperInvariant();
            return normalized == "SESSION_REVOKED" ||
                   normalized == "ACCOUNT_SUSPENDED" ||
                   normalized == "QUOTA_EXCEEDED" ||
                   normalized == "UPDATE_REQUIRED" ||
                   normalized == "MAINTENANCE_MODE";
        }

        private void TranslationConfigurationOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A speaker detection change discards in-flight results, so utterances in progress
            // under the old setting are not shown, but capture keeps running.
            if (e.PropertyName == nameof(TranslationConfiguration.SpeakerDetectionEnabled))
            {
                ResetVoiceSessionState();
                return;
            }

            if (e.PropertyName == nameof(TranslationConfiguration.AudioSourceType) ||
                e.PropertyName == nameof(TranslationConfiguration.AudioDeviceId) ||
                e.PropertyName == nameof(TranslationConfiguration.TargetProcessId) ||
                e.PropertyName == nameof(TranslationConfiguration.TargetProcessName) ||
                e.PropertyName == nameof(TranslationConfiguration.StrictVoiceFilter))
            {
                // Audio captured from the old source is discarded. Capture restarts only while
                // running, and a failed restart stops the service with an error.
                ResetVoiceSessionState();

                if (IsStarted)
                {
                    try
                    {
                        // The filter is set before Restart so the new capture starts with the
                        // current value.
                        _audioCaptureService.StrictVoiceFilter = _translationConfiguration.StrictVoiceFilter;
                        _audioCaptureService.Restart(
                            _translationConfiguration.AudioSourceType,
                            _translationConfiguration.AudioDeviceId,
                            _translationConfiguration.TargetProcessId,
                            _translationConfiguration.TargetProcessName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to restart audio capture with updated source");
                        StopProcessingInternal("Failed to start audio capture: " + ex.Message, isError: true);
                    }
                }
            }
        }

        private void TtsConfigurationOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TtsConfiguration.TtsLanguage) ||
                e.PropertyName == nameof(TtsConfiguration.TtsSystem))
            {
                // The new engine is built outside the lock so a slow creation does not hold up
                // speaking; only the swap and the disposal of the old engine are locked. Other TTS
                // properties leave the engine unchanged.
                var ttsEngine = _ttsFactory.CreateTtsEngine(_ttsConfiguration);
                lock (_ttsLock)
                {
                    _ttsEngine.Dispose();
                    _ttsEngine = ttsEngine;
                }
            }
        }

        public void Dispose()
        {
            // Handlers are detached first, so configuration or blocked events arriving during
            // disposal do not restart capture or stop a half-disposed service.
            _translationConfiguration.PropertyChanged -= TranslationConfigurationOnPropertyChanged;
            _ttsConfiguration.PropertyChanged -= TtsConfigurationOnPropertyChanged;
            _fennovexSession.TranslationBlocked -= OnFennovexTranslationBlocked;
            _audioCaptureService.Dispose();
            _ctSource?.Cancel();
            _ctSource?.Dispose();
            _audioProcessingSemaphore.Dispose();

            lock (_ttsLock)
            {
                // Disposed under the lock so it cannot race a callback that is speaking.
                _ttsEngine.Dispose();
            }
        }
    }
}
