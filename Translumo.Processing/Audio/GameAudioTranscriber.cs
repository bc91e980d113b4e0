/*
 * Turns a WAV byte buffer into transcript text, plus a speaker number when available, by posting
 * it to OpenAI-compatible Whisper endpoints (including Groq) or ElevenLabs speech-to-text.
 * TranscribeDetailedAsync picks the primary provider from the configured translator, falls back to
 * the other one when the first throws, and passes the result through FilterHallucinations. Every
 * request goes through one static HttpClient, which PreWarmAsync primes with early handshakes.
 * Each response body goes through ExtractTranscriptWithSpeaker, which drops low-confidence Whisper
 * segments and maps a diarized speaker label to a number from 1 to 4. The only per-instance state
 * is a counter that alternates between the two Groq models.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Translumo.Translation.Configuration;

namespace Translumo.Processing.Audio
{
    /// <summary>
    /// Converts raw WAV audio bytes to a text transcript using cloud STT APIs.
    /// Supports OpenAI Whisper API and ElevenLabs Scribe STT.
    /// </summary>
    public sealed class GameAudioTranscriber
    {
        /// <summary>
        /// Base URLs used when the configured endpoint is blank; ResolveEndpointUrl appends the
        /// route path to whichever base applies.
        /// </summary>
        private const string DEFAULT_OPENAI_ENDPOINT = "https://api.openai.com/v1";
        private const string DEFAULT_GROQ_ENDPOINT = "https://api.groq.com/openai/v1";
        private const string DEFAULT_ELEVENLABS_ENDPOINT = "https://api.elevenlabs.io/v1";

        // Shared connection pool preferring HTTP/2
        private static readonly HttpClient HttpClient = new(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            EnableMultipleHttp2Connections = true,
            ConnectTimeout = TimeSpan.FromSeconds(3)
        })
        {
            // HTTP/2 is requested, but the policy lets a server that only speaks HTTP/1.1
            // downgrade. The 6-second Timeout covers every call made through this shared client,
            // including retries. When it expires, the call throws TaskCanceledException even
            // though the caller's token was not cancelled.
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            Timeout = TimeSpan.FromSeconds(6)
        };

        // Whisper STT silence hallucination blacklist
        private static readonly HashSet<string> SilenceArtifacts = new(StringComparer.OrdinalIgnoreCase)
        {
            "you", "you.",
            "thank you", "thank you.", "thank you!", "thanks", "thanks.", "thank you very much", "thank you very much.",
            "thanks for watching!", "thanks for watching.", "thanks for watching", "thank you for watching", "thank you for watching.",
            "thank you for listening", "thank you for listening.",
            "please subscribe", "subscribe",
            "subtitles by", "i'm sorry", "i'm sorry.", "i'm sorry!", "i am sorry", "i am sorry.", "sorry", "sorry.", "so sorry", "so sorry.",
            "apologies", "my apologies",
            "music", "applause", "laughter", "silence", "oh", "oh.", "hmm", "hmm.", "uh", "um", "...", "..", "bye", "bye."
        };

        /// <summary>
        /// Removes anything inside square brackets or parentheses, so "[Music] Hi there (laughs)"
        /// is reduced to "Hi there". Any spoken words inside parentheses are removed as well.
        /// </summary>
        private static readonly Regex SoundEffectTagRegex = new(@"\[[^\]]*\]|\([^\)]*\)", RegexOptions.Compiled);
        private static readonly Regex MusicalSymbolRegex = new(@"(?:♪|♫|♬|♩|🎵|🎶)", RegexOptions.Compiled);
        private static readonly Regex MultiWhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Used for fallback warnings, Groq 429 notices and debug lines for dropped segments.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Incremented with Interlocked on every Groq request so that concurrent calls still
        /// alternate models; its parity picks the primary model.
        /// </summary>
        private long _groqRequestCounter;

        public GameAudioTranscriber(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Performs non-blocking TCP/TLS handshakes with cloud STT endpoints so that
        /// the first capture window does not pay the connection setup latency.
        /// </summary>
        public async Task PreWarmAsync(TranslationConfiguration config)
        {
            // Any failure while building the origin list is swallowed, so prewarming can never
            // fail the caller.
            try
            {
                // Three origins are always warmed; the case-insensitive set drops duplicates, such
                // as a configured endpoint on one of these hosts.
                var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "https://clients5.google.com", "https://translate.googleapis.com", "https://api.groq.com"
                };

                // A provider's origin is added only when its key is present. The key check
                // short-circuits first, so config is known to be non-null on the right-hand side.
                // GetLeftPart(Authority) keeps only scheme, host and port, so a custom path does
                // not matter.
                if (!string.IsNullOrWhiteSpace(config?.ElevenLabsApiKey) &&
                    Uri.TryCreate(ResolveEndpointUrl(config.ElevenLabsEndpoint, DEFAULT_ELEVENLABS_ENDPOINT, "/models"), UriKind.Absolute, out var elUri))
                {
                    origins.Add(elUri.GetLeftPart(UriPartial.Authority));
                }

                if (!string.IsNullOrWhiteSpace(config?.OpenAiApiKey) &&
                    Uri.TryCreate(ResolveEndpointUrl(config.OpenAiEndpoint, DEFAULT_OPENAI_ENDPOINT, "/models"), UriKind.Absolute, out var oaiUri))
                {
                    origins.Add(oaiUri.GetLeftPart(UriPartial.Authority));
                }

                // Fire background TLS handshakes non-blockingly
                foreach (var origin in origins)
                {
                    // Each HEAD request runs detached and is never awaited, so this method returns
                    // before any handshake finishes. The point is the pooled connection it leaves
                    // behind, not the response.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // A 3-second cap per origin, which is shorter than the client's
                            // 6-second Timeout. ResponseHeadersRead stops once headers arrive, and
                            // a 404 or 405 still leaves a warm connection.
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                            using var req = new HttpRequestMessage(HttpMethod.Head, origin);
                            using var res = await HttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                        }
                        catch { } // Safely ignore any timeout/404 responses
                    });
                }
            }
            catch { }
            // Only makes the async method complete; the warm-up tasks are still running.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Convenience wrapper that discards the speaker number and returns only the text from
        /// TranscribeDetailedAsync.
        /// </summary>
        public async Task<string> TranscribeAsync(byte[] wavBytes,
                                                  TranslationConfiguration config,
                                                  string isoLangCode,
                                                  CancellationToken ct)
        {
            var detailed = await TranscribeDetailedAsync(wavBytes, config, isoLangCode, ct).ConfigureAwait(false);
            return detailed.Text;
        }

        /// <summary>
        /// Tries at most two providers in a fixed order. The first success returns at once. If
        /// every attempted provider throws, the last exception is rethrown. If no key is
        /// configured, the method returns default without sending a request.
        /// </summary>
        public async Task<TranscriptionResult> TranscribeDetailedAsync(byte[] wavBytes,
                                                                       TranslationConfiguration config,
                                                                       string isoLangCode,
                                                                       CancellationToken ct)
        {
            // A buffer of 44 bytes or fewer is treated as carrying no audio and yields default
            // without any network call.
            if (wavBytes == null || wavBytes.Length <= 44)
            {
                return default;
            }

            // Keys are trimmed so stray whitespace pasted into settings does not end up in the
            // auth header; a null key stays null and counts as not configured.
            string openAiKey = config.OpenAiApiKey?.Trim();
            string elevenLabsKey = config.ElevenLabsApiKey?.Trim();

            // Provider selection based on the configured Translator (STT API Provider)
            bool useElevenLabsPrimary = config.Translator == Translumo.Translation.Translators.ElevenLabs;

            // Holds the most recent provider failure so it can be rethrown after all fallbacks are
            // used up.
            Exception lastException = null;

            // ElevenLabs goes first only when it is the selected translator; any other selection
            // takes the Whisper-first branch below.
            if (useElevenLabsPrimary)
            {
                if (!string.IsNullOrWhiteSpace(elevenLabsKey))
                {
                    // A successful ElevenLabs result is filtered again here; the speaker number
                    // comes from the words array and is passed through unchanged.
                    try
                    {
                        var elResult = await TranscribeWithElevenLabsDetailedAsync(
                            wavBytes, elevenLabsKey,
                            config.ElevenLabsEndpoint, isoLangCode, config.SpeakerDetectionEnabled, ct).ConfigureAwait(false);
                        
                        return new TranscriptionResult 
                        { 
                            Text = FilterHallucinations(elResult.Text), 
                            ApiSpeakerId = elResult.ApiSpeakerId 
                        };
                    }
                    catch (Exception elEx) when (elEx is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        // The filter lets a caller-requested cancellation propagate but catches
                        // the HttpClient timeout, which is also an OperationCanceledException but
                        // with ct not cancelled, so a timeout still reaches the OpenAI fallback.
                        lastException = elEx;
                        _logger.LogWarning(elEx, "ElevenLabs STT failed; checking OpenAI fallback.");
                    }
                }

                // Fallback to OpenAI if ElevenLabs fails or is not configured
                if (!string.IsNullOrWhiteSpace(openAiKey))
                {
                    // This fallback catch excludes every OperationCanceledException, so a client
                    // timeout here propagates directly instead of being stored in lastException.
                    try
                    {
                        var oaiText = await TranscribeWithOpenAiAsync(
                            wavBytes, openAiKey, config.OpenAiEndpoint, isoLangCode, ct).ConfigureAwait(false);
                        return new TranscriptionResult { Text = FilterHallucinations(oaiText) };
                    }
                    catch (Exception oaiEx) when (oaiEx is not OperationCanceledException)
                    {
                        lastException = oaiEx;
                        _logger.LogWarning(oaiEx, "OpenAI Whisper STT failed.");
                    }
                }
            }
            else
            {
                // Default: OpenAI Whisper Primary (highly compatible with Groq)
                bool isGroqConfigured = (!string.IsNullOrWhiteSpace(openAiKey) && openAiKey.StartsWith("gsk_", StringComparison.OrdinalIgnoreCase)) ||
                                        (!string.IsNullOrWhiteSpace(config.OpenAiEndpoint) && config.OpenAiEndpoint.Contains("groq.com", StringComparison.OrdinalIgnoreCase));

                // Runs against OpenAI or Groq; TranscribeWithOpenAiAsync detects Groq from the
                // same key prefix or host check computed just above.
                if (!string.IsNullOrWhiteSpace(openAiKey))
                {
                    try
                    {
                        var oaiText = await TranscribeWithOpenAiAsync(
                            wavBytes, openAiKey, config.OpenAiEndpoint, isoLangCode, ct).ConfigureAwait(false);
                        return new TranscriptionResult { Text = FilterHallucinations(oaiText) };
                    }
                    catch (Exception oaiEx) when (oaiEx is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        // Same filter as the ElevenLabs-primary branch: a timeout is caught and
                        // logged, while caller cancellation escapes. The message depends on
                        // whether the ElevenLabs fallback will be skipped.
                        lastException = oaiEx;
                        _logger.LogWarning(oaiEx, isGroqConfigured ? "Groq Whisper STT failed; skipping slow ElevenLabs fallback." : "OpenAI Whisper STT failed; checking ElevenLabs fallback.");
                    }
                }

                // Fallback to ElevenLabs when OpenAI is absent or failed, unless Groq is configured
                if (!string.IsNullOrWhiteSpace(elevenLabsKey) && !isGroqConfigured)
                {
                    // Reached when OpenAI has no key or failed, but only when Groq is not
                    // detected. With a "gsk_" key and an ElevenLabs key, an OpenAI-side failure is
                    // rethrown and ElevenLabs is never called.
                    try
                    {
                        var elResult = await TranscribeWithElevenLabsDetailedAsync(
                            wavBytes, elevenLabsKey,
                            config.ElevenLabsEndpoint, isoLangCode, config.SpeakerDetectionEnabled, ct).ConfigureAwait(false);
                        
                        return new TranscriptionResult 
                        { 
                            Text = FilterHallucinations(elResult.Text), 
                            ApiSpeakerId = elResult.ApiSpeakerId 
                        };
                    }
                    catch (Exception elEx) when (elEx is not OperationCanceledException)
                    {
                        lastException = elEx;
                        _logger.LogWarning(elEx, "ElevenLabs STT failed.");
                    }
                }
            }

            // Non-null only when at least one provider was attempted and failed.
            if (lastException != null)
            {
                throw lastException;
            }

            return default;
        }

        /// <summary>
        /// Sends one request to OpenAI, or up to three to Groq, and returns the filtered segment
        /// text or the plain transcript. FilterHallucinations is applied later by
        /// TranscribeDetailedAsync. Any non-2xx result ends in an HttpRequestException that carries
        /// the status and body.
        /// </summary>
        public async Task<string> TranscribeWithOpenAiAsync(byte[] wavBytes,
                                                            string apiKey,
                                                            string endpointUrl,
                                                            string isoLangCode,
                                                            CancellationToken ct)
        {
            // Groq is detected either from its host in the endpoint or from the "gsk_" key prefix;
            // either one alone is enough.
            bool isGroq = (endpointUrl != null && endpointUrl.Contains("groq.com", StringComparison.OrdinalIgnoreCase)) ||
                          (apiKey != null && apiKey.StartsWith("gsk_", StringComparison.OrdinalIgnoreCase));

            // If user selected Groq API Key (gsk_) but Endpoint setting is accidentally default OpenAI URL, force Groq.
            string workingEndpointUrl = endpointUrl;
            if (isGroq)
            {
                // A blank endpoint, or one that equals the OpenAI default after trimming a
                // trailing slash, is swapped for the Groq base. Any other custom endpoint is kept.
                if (string.IsNullOrWhiteSpace(workingEndpointUrl) || 
                    string.Equals(workingEndpointUrl.Trim().TrimEnd('/'), DEFAULT_OPENAI_ENDPOINT, StringComparison.OrdinalIgnoreCase))
                {
                    workingEndpointUrl = DEFAULT_GROQ_ENDPOINT;
                }
            }

            // With a Groq base ending in /v1, this yields that base plus "/audio/transcriptions";
            // a configured URL that already ends with the suffix is used as is.
            string url = ResolveEndpointUrl(workingEndpointUrl, isGroq ? DEFAULT_GROQ_ENDPOINT : DEFAULT_OPENAI_ENDPOINT, "/audio/transcriptions");

            if (!isGroq)
            {
                // Plain OpenAI gets a single attempt with whisper-1 and no retry on 429.
                var (status, body) = await SendOpenAiSttRequestAsync(url, wavBytes, apiKey, "whisper-1", isoLangCode, ct).ConfigureAwait(false);
                if ((int)status < 200 || (int)status >= 300)
                    throw new HttpRequestException($"OpenAI STT returned {(int)status}: {body}");
                return ExtractTranscriptWithSpeaker(body).Text;
            }

            // Requests alternate between two models so that both rate-limit quotas are shared.
            string primaryModel = Interlocked.Increment(ref _groqRequestCounter) % 2 == 0 ? "whisper-large-v3-turbo" : "whisper-large-v3";
            // The secondary model is always the other of the two names. The first call after
            // construction raises the counter to 1, which is odd, so it starts with
            // whisper-large-v3; the second call starts with the turbo model.
            string secondaryModel = primaryModel == "whisper-large-v3-turbo" ? "whisper-large-v3" : "whisper-large-v3-turbo";

            // Only a 429 from the primary model leads to another attempt; any other non-2xx status
            // falls through to the throw at the end.
            var (pStatus, pBody) = await SendOpenAiSttRequestAsync(url, wavBytes, apiKey, primaryModel, isoLangCode, ct).ConfigureAwait(false);
            
            if ((int)pStatus >= 200 && (int)pStatus < 300)
            {
                return ExtractTranscriptWithSpeaker(pBody).Text;
            }

            // A 429 rate limit switches to the other model.
            if (pStatus == System.Net.HttpStatusCode.TooManyRequests)
            {
                _logger.LogInformation("Groq {PrimaryModel} hit 429 RPM limit; switching immediately to {SecondaryModel}.", primaryModel, secondaryModel);
                // The second model is tried at once with the same audio and form fields.
                var (sStatus, sBody) = await SendOpenAiSttRequestAsync(url, wavBytes, apiKey, secondaryModel, isoLangCode, ct).ConfigureAwait(false);
                
                if ((int)sStatus >= 200 && (int)sStatus < 300)
                {
                    return ExtractTranscriptWithSpeaker(sBody).Text;
                }

                // If both models hit 429 (both pipes saturated), retry primary once after a brief 1.5s delay.
                if (sStatus == System.Net.HttpStatusCode.TooManyRequests)
                {
                    // A single delayed retry of the primary model; the caller's token can cancel
                    // the 1.5-second wait. That makes at most three requests per call.
                    await Task.Delay(1500, ct).ConfigureAwait(false);
                    var (r1Status, r1Body) = await SendOpenAiSttRequestAsync(url, wavBytes, apiKey, primaryModel, isoLangCode, ct).ConfigureAwait(false);
                    if ((int)r1Status >= 200 && (int)r1Status < 300)
                    {
                        return ExtractTranscriptWithSpeaker(r1Body).Text;
                    }
                    // The third attempt failed with any status, 429 included, so the error reports
                    // its status and body.
                    throw new HttpRequestException($"Groq STT returned {(int)r1Status}: {r1Body}");
                }

                // The secondary model failed with a status other than 429, so there is no delayed
                // retry.
                throw new HttpRequestException($"Groq STT returned {(int)sStatus}: {sBody}");
            }

            // The primary model failed with a status other than 429, for example 401 or 500.
            throw new HttpRequestException($"Groq STT returned {(int)pStatus}: {pBody}");
        }

        /// <summary>
        /// Returns the status and body instead of throwing, so the Groq path can branch on 429.
        /// Transport errors and timeouts still surface as exceptions from SendAsync.
        /// </summary>
        private async Task<(System.Net.HttpStatusCode StatusCode, string Body)> SendOpenAiSttRequestAsync(string url,
                                                                                                          byte[] wavBytes,
                                                                                                          string apiKey,
                                                                                                          string modelName,
                                                                                                          string isoLangCode,
                                                                                                          CancellationToken ct)
        {
            // The multipart form carries the file, model, response format and temperature, plus
            // the language only when one is given.
            using var form = new MultipartFormDataContent();
            var audioContent = new ByteArrayContent(wavBytes);
            audioContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            form.Add(audioContent, "file", "audio.wav");
            form.Add(new StringContent(modelName), "model");
            // verbose_json makes Whisper return a segments array with no_speech_prob, avg_logprob
            // and compression_ratio, which TryExtractFilteredSegmentsText relies on to drop
            // non-speech.
            form.Add(new StringContent("verbose_json"), "response_format");
            // Temperature 0 asks for deterministic decoding.
            form.Add(new StringContent("0"), "temperature");

            // Without a language code the service detects the language itself.
            if (!string.IsNullOrWhiteSpace(isoLangCode))
            {
                form.Add(new StringContent(isoLangCode), "language");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            request.Content = form;

            using var response = await HttpClient.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read for every status so that error messages can include the server's
            // response text.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (response.StatusCode, body);
        }

        /// <summary>
        /// Public wrapper that never asks for diarization, so its result carries no speaker number
        /// unless the response still contains speaker_id values.
        /// </summary>
        public async Task<string> TranscribeWithElevenLabsAsync(byte[] wavBytes,
                                                                string apiKey,
                                                                string endpointUrl,
                                                                string isoLangCode,
                                                                CancellationToken ct)
        {
            var detailed = await TranscribeWithElevenLabsDetailedAsync(wavBytes, apiKey, endpointUrl, isoLangCode, false, ct).ConfigureAwait(false);
            return detailed.Text;
        }

        /// <summary>
        /// Posts the audio to ElevenLabs speech-to-text and parses the reply with
        /// ExtractTranscriptWithSpeaker, which keeps the speaker number. A non-2xx status throws.
        /// </summary>
        private async Task<TranscriptionResult> TranscribeWithElevenLabsDetailedAsync(byte[] wavBytes,
                                                                                       string apiKey,
                                                                                       string endpointUrl,
                                                                                       string isoLangCode,
                                                                                       bool requestDiarize,
                                                                                       CancellationToken ct)
        {
            string url = ResolveEndpointUrl(endpointUrl, DEFAULT_ELEVENLABS_ENDPOINT, "/speech-to-text");
            // The request format depends on the host: the official host gets multipart form data,
            // and any other host, or a URL that does not parse, gets a JSON body instead.
            bool useOfficialHeaders = Uri.TryCreate(url, UriKind.Absolute, out var endpointUri)
                                      && endpointUri.Host.Equals("api.elevenlabs.io", StringComparison.OrdinalIgnoreCase);

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            // xi-api-key is sent in both formats; the JSON format also adds a Bearer header.
            request.Headers.Add("xi-api-key", apiKey);

            if (useOfficialHeaders)
            {
                var form = new MultipartFormDataContent();
                var audioContent = new ByteArrayContent(wavBytes);
                audioContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                form.Add(audioContent, "file", "audio.wav");
                // The model id is fixed for both formats.
                form.Add(new StringContent("scribe_v1"), "model_id");
                if (!string.IsNullOrWhiteSpace(isoLangCode))
                {
                    form.Add(new StringContent(isoLangCode), "language_code");
                }
                if (requestDiarize)
                {
                    // Official param is a string "true", not a bool.
                    form.Add(new StringContent("true"), "diarize");
                }
                request.Content = form;
            }
            else
            {
                // The JSON format base64-encodes the whole WAV file and sends no diarize field, so
                // requestDiarize has no effect in this branch.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                var jsonBody = new Dictionary<string, object>
                {
                    ["file_base64"] = Convert.ToBase64String(wavBytes),
                    ["file_name"] = "audio.wav",
                    ["model_id"] = "scribe_v1"
                };

                if (!string.IsNullOrWhiteSpace(isoLangCode))
                {
                    jsonBody["language_code"] = isoLangCode;
                }

                // The dictionary is serialized with default JsonSerializer options, so the
                // snake_case keys go out exactly as written.
                request.Content = new StringContent(JsonSerializer.Serialize(jsonBody), Encoding.UTF8, "application/json");
            }

            using var response = await HttpClient.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Failure is judged only by IsSuccessStatusCode; there is no retry here, and the
            // thrown exception feeds the fallback logic in TranscribeDetailedAsync.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"ElevenLabs STT returned {(int)response.StatusCode}: {body}");
            }

            return ExtractTranscriptWithSpeaker(body);
        }

        /// <summary>
        /// Builds the request URL. A blank setting uses the default base; otherwise the setting is
        /// trimmed and stripped of trailing slashes. The suffix is appended unless the URL already
        /// ends with it, case-insensitively, so "…/v1/" plus "/models" gives "…/v1/models", and a
        /// full "…/speech-to-text" URL is left as is.
        /// </summary>
        private static string ResolveEndpointUrl(string configuredEndpoint, string defaultBaseUrl, string suffix)
        {
            string baseUrl = string.IsNullOrWhiteSpace(configuredEndpoint)
                ? defaultBaseUrl
                : configuredEndpoint.Trim().TrimEnd('/');
            if (!baseUrl.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return baseUrl + suffix;
            }
            return baseUrl;
        }

        /// <summary>
        /// Accepts several response shapes. Segments at the root win, then segments under a "data"
        /// object, then a "transcript" or "text" string from that same level. A body that is not
        /// valid JSON makes JsonDocument.Parse throw, and the provider-level catch in
        /// TranscribeDetailedAsync handles it.
        /// </summary>
        private TranscriptionResult ExtractTranscriptWithSpeaker(string jsonBody)
        {
            // An empty body yields default rather than a parse error.
            if (string.IsNullOrWhiteSpace(jsonBody))
            {
                return default;
            }

            using var doc = JsonDocument.Parse(jsonBody);
            var root = doc.RootElement;

            // The speaker is read from a root-level "words" array first; the data node is
            // consulted only when that gives nothing.
            int? speakerId = TryExtractSpeakerId(root);
            string transcript = string.Empty;

            // Non-speech segments are filtered at the top level first, then in the data node.
            if (TryExtractFilteredSegmentsText(root, out string filteredRootText))
            {
                // Once root segments exist, their filtered text is final, even when every segment
                // was dropped and the text is empty; the "text" field is then never consulted.
                return new TranscriptionResult { Text = filteredRootText, ApiSpeakerId = speakerId };
            }

            // "data" is used only when it is an object; when it exists, root-level transcript and
            // text fields are ignored.
            if (root.TryGetProperty("data", out var dataNode) && dataNode.ValueKind == JsonValueKind.Object)
            {
                if (speakerId == null)
                {
                    speakerId = TryExtractSpeakerId(dataNode);
                }

                if (TryExtractFilteredSegmentsText(dataNode, out string filteredDataText))
                {
                    return new TranscriptionResult { Text = filteredDataText, ApiSpeakerId = speakerId };
                }

                // "transcript" takes precedence over "text"; a field of any non-string kind is
                // skipped.
                if (dataNode.TryGetProperty("transcript", out var dTrans) && dTrans.ValueKind == JsonValueKind.String)
                {
                    transcript = dTrans.GetString() ?? string.Empty;
                }
                else if (dataNode.TryGetProperty("text", out var dText) && dText.ValueKind == JsonValueKind.String)
                {
                    transcript = dText.GetString() ?? string.Empty;
                }
            }
            else
            {
                if (root.TryGetProperty("transcript", out var rTrans) && rTrans.ValueKind == JsonValueKind.String)
                {
                    transcript = rTrans.GetString() ?? string.Empty;
                }
                else if (root.TryGetProperty("text", out var rText) && rText.ValueKind == JsonValueKind.String)
                {
                    transcript = rText.GetString() ?? string.Empty;
                }
            }

            // When neither field is found the text is an empty string, while a speaker number may
            // still be set.
            return new TranscriptionResult { Text = transcript, ApiSpeakerId = speakerId };
        }

        /// <summary>
        /// Returns false only when "segments" is missing, not an array, or empty. Any non-empty
        /// array returns true, even if every segment is dropped, so the caller treats an empty
        /// result as the final answer.
        /// </summary>
        private bool TryExtractFilteredSegmentsText(JsonElement obj, out string filteredText)
        {
            if (!obj.TryGetProperty("segments", out var segmentsNode) || 
                segmentsNode.ValueKind != JsonValueKind.Array || 
                segmentsNode.GetArrayLength() == 0)
            {
                filteredText = string.Empty;
                return false;
            }

            var keptSegments = new List<string>();
            foreach (var seg in segmentsNode.EnumerateArray())
            {
                // Missing metrics default to values that pass every check (0, 0 and 1.0), so
                // segments without Whisper scores are kept and only hallucination-filtered.
                double noSpeech = seg.TryGetProperty("no_speech_prob", out var ns) && ns.ValueKind == JsonValueKind.Number ? ns.GetDouble() : 0.0;
                double avgLogProb = seg.TryGetProperty("avg_logprob", out var lp) && lp.ValueKind == JsonValueKind.Number ? lp.GetDouble() : 0.0;
                double compression = seg.TryGetProperty("compression_ratio", out var cr) && cr.ValueKind == JsonValueKind.Number ? cr.GetDouble() : 1.0;
                string segText = seg.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String ? txt.GetString() ?? string.Empty : string.Empty;

                // A segment is dropped if any clause holds. Example: no_speech_prob 0.4 with
                // avg_logprob -0.7 fails the second clause; 0.4 with -0.5 passes it, since 0.4 is
                // not above 0.55 and -0.5 is not below -0.92.
                if (noSpeech > 0.55 ||
                    (noSpeech > 0.30 && avgLogProb < -0.68) || 
                    avgLogProb < -0.92 || 
                    compression > 2.4)
                {
                    _logger.LogDebug("Filtered non-speech/music STT segment (no_speech_prob={NoSpeech:F2}, avg_logprob={LogProb:F2}, compression={Compression:F2}): {Text}",
                        noSpeech, avgLogProb, compression, segText);
                    continue;
                }

                // Kept segments are still filtered one by one, so a lone "Thank you." segment
                // disappears while its neighbours stay.
                var cleaned = FilterHallucinations(segText);
                if (!string.IsNullOrEmpty(cleaned))
                {
                    keptSegments.Add(cleaned);
                }
            }

            // Surviving segments are joined with single spaces.
            filteredText = keptSegments.Count > 0 ? string.Join(" ", keptSegments) : string.Empty;
            return true;
        }

        /// <summary>
        /// Reads the first word whose speaker_id string contains digits and maps it into 1 to 4.
        /// For "speaker_2" the digits are "2", and 2 % 4 + 1 = 3; "speaker_5" also maps to 2. Words
        /// after the first match are ignored.
        /// </summary>
        private static int? TryExtractSpeakerId(JsonElement obj)
        {
            // Returns null when there is no words array, which is normal for Whisper responses.
            if (!obj.TryGetProperty("words", out var words) || words.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var word in words.EnumerateArray())
            {
                // Non-string speaker_id values are skipped.
                if (word.TryGetProperty("speaker_id", out var sid) && sid.ValueKind == JsonValueKind.String)
                {
                    string raw = sid.GetString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // All digits are concatenated wherever they occur, so "s1_0" becomes "10".
                        string digits = "";
                        foreach (char c in raw)
                        {
                            if (char.IsDigit(c))
                            {
                                digits += c;
                            }
                        }
                        // A label without digits gives an empty string, and a digit run too long
                        // for int fails to parse; in both cases the loop moves on to the next
                        // word.
                        if (int.TryParse(digits, out int parsed))
                        {
                            // The modulo keeps the value in 0 to 3, and adding 1 shifts it to the
                            // range 1 to 4.
                            return (parsed % 4) + 1;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string for input that is only tags, music symbols, a lone blacklisted
        /// phrase, or sentence fragments that are all short or blacklisted. Otherwise it returns
        /// the tag-stripped, whitespace-collapsed text with its punctuation kept.
        /// </summary>
        private static string FilterHallucinations(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return string.Empty;
            }

            // Tags and symbols are replaced with spaces rather than removed, so the words on
            // either side do not merge; the whitespace pass then collapses the gaps.
            string cleaned = SoundEffectTagRegex.Replace(rawText, " ");
            cleaned = MusicalSymbolRegex.Replace(cleaned, " ");
            cleaned = MultiWhitespaceRegex.Replace(cleaned, " ").Trim();

            // A single remaining character, such as "a" or "♪", is treated as noise.
            if (cleaned.Length < 2)
            {
                return string.Empty;
            }

            // Surrounding punctuation and quotes are trimmed before the lookup, so "Thank you!!"
            // and "- thank you" both become "thank you" and match the case-insensitive set.
            string stripped = cleaned.Trim('.', ',', '!', '?', ';', ':', '-', '—', '"', '\'', ' ');
            // Both the cleaned and stripped forms are checked; the set contains entries like "..."
            // that only the cleaned form can match.
            if (stripped.Length < 2 || SilenceArtifacts.Contains(cleaned) || SilenceArtifacts.Contains(stripped))
            {
                return string.Empty;
            }

            // Splitting on sentence punctuation catches repeated artifacts. In "Thank you. Thank
            // you." every part is blacklisted, so the result is empty; in "Thanks, see you there"
            // the second part counts as real content.
            string[] parts = cleaned.Split(new[] { '.', ',', '!', '?', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            bool hasRealContent = false;
            foreach (string rawPart in parts)
            {
                // Dashes and quotes around each fragment are trimmed before it is checked against
                // the set.
                string part = rawPart.Trim(' ', '-', '—', '"', '\'');
                if (part.Length >= 2 && !SilenceArtifacts.Contains(part))
                {
                    hasRealContent = true;
                    break;
                }
            }

            // No fragment has two or more characters and is outside the set, so the text is
            // dropped as a whole.
            if (!hasRealContent)
            {
                return string.Empty;
            }

            // When any one fragment is real content the whole cleaned string is returned,
            // blacklisted fragments included.
            return cleaned;
        }
    }
}
