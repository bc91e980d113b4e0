// Stand-in for the Fennovex servers (sign-in page, app API with billing, translation relay and
// site pages) on a loopback port. Sign-in approves at once; tokens, tickets and balances are kept
// per account (one account per install id). Billing answers unpaid: a new account has 0 seconds,
// and no endpoint, argument or setting adds time; only a test's own in-process call does. The
// relay cannot recognise or translate speech: it measures the clip and answers text computed from
// its length and level. The same server stands in for the cloud speech-to-text services the
// transcriber calls (an OpenAI-compatible /v1/audio/transcriptions and ElevenLabs' /v1/speech-to-text
// as sent to a host other than api.elevenlabs.io), answering text and scores computed the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace FennovexStandIn
{
    public sealed class FennovexStandInServer
    {
        private const string AppVersion = "2.0.3";

        private readonly object _lock = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, PendingSignIn> _codes = new Dictionary<string, PendingSignIn>();
        private readonly Dictionary<string, Account> _tokens = new Dictionary<string, Account>();
        private readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();
        private readonly List<string> _pagesServed = new List<string>();
        private readonly Queue<int> _speechDelaysMs = new Queue<int>();
        private int _speechRequests;
        private readonly List<string> _sttCalls = new List<string>();
        private int _rateLimitedTranscriptions;
        private readonly Queue<int> _transcriptionDelaysMs = new Queue<int>();
        private readonly Queue<int> _statusDelaysMs = new Queue<int>();

        public static WebApplication Build(string url, FennovexStandInServer server)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            app.MapGet("/connect", server.SignIn);
            app.MapPost("/v1/app/token", server.ExchangeTokenAsync);
            app.MapGet("/v1/app/status", server.StatusAsync);
            app.MapPost("/v1/app/ticket", server.IssueTicket);
            app.MapPost("/v1/app/sign-out", server.SignOut);
            app.MapPost("/v1/translate/speech", server.TranslateSpeechAsync);
            app.MapPost("/v1/audio/transcriptions", server.TranscribeOpenAiAsync);
            app.MapPost("/v1/speech-to-text", server.TranscribeElevenLabsAsync);
            foreach (var page in new[] { "/software/gamers-translate", "/account", "/account/devices" })
            {
                app.MapGet(page, () => server.Page(page));
            }
            return app;
        }

        /// <summary>
        /// Test-only: adds translation time to the account of an install. Nothing else adds time.
        /// </summary>
        public void AddTime(string installId, long seconds)
        {
            lock (_lock)
            {
                GetAccount(installId).BalanceSeconds += seconds;
            }
        }

        /// <summary>
        /// Test-only: sets an account's status ("active" or "suspended") and its AFK idle pause.
        /// </summary>
        public void SetAccount(string installId, string accountStatus, int afkIdlePauseSeconds = 300)
        {
            lock (_lock)
            {
                var account = GetAccount(installId);
                account.Status = accountStatus;
                account.AfkIdlePauseSeconds = afkIdlePauseSeconds;
            }
        }

        /// <summary>
        /// Test-only: makes every issued ticket expire now.
        /// </summary>
        public void ExpireTickets()
        {
            lock (_lock)
            {
                foreach (var ticket in _tickets.Values)
                {
                    ticket.ExpiresAt = DateTimeOffset.UtcNow;
                }
            }
        }

        /// <summary>
        /// Test-only: the next relay answers wait this long each, in order.
        /// </summary>
        public void DelayNextSpeech(params int[] delaysMs)
        {
            lock (_lock)
            {
                foreach (var delay in delaysMs)
                {
                    _speechDelaysMs.Enqueue(delay);
                }
            }
        }

        public int SpeechRequests
        {
            get
            {
                lock (_lock)
                {
                    return _speechRequests;
                }
            }
        }

        /// <summary>
        /// Test-only: the next transcription requests are refused with 429.
        /// </summary>
        public void RateLimitTranscriptions(int count)
        {
            lock (_lock)
            {
                _rateLimitedTranscriptions = count;
            }
        }

        /// <summary>
        /// Test-only: the next transcription answers wait this long each, in order.
        /// </summary>
        public void DelayNextTranscriptions(params int[] delaysMs)
        {
            lock (_lock)
            {
                foreach (var delay in delaysMs)
                {
                    _transcriptionDelaysMs.Enqueue(delay);
                }
            }
        }

        /// <summary>
        /// Test-only: the next status answers wait this long each, in order.
        /// </summary>
        public void DelayNextStatus(params int[] delaysMs)
        {
            lock (_lock)
            {
                foreach (var delay in delaysMs)
                {
                    _statusDelaysMs.Enqueue(delay);
                }
            }
        }

        /// <summary>
        /// The speech-to-text calls answered so far, as "provider:model".
        /// </summary>
        public string[] SttCalls
        {
            get
            {
                lock (_lock)
                {
                    return _sttCalls.ToArray();
                }
            }
        }

        public bool HasServed(string path)
        {
            lock (_lock)
            {
                return _pagesServed.Contains(path);
            }
        }

        public long BalanceOf(string installId)
        {
            lock (_lock)
            {
                return GetAccount(installId).BalanceSeconds;
            }
        }

        private IResult SignIn(string challenge, string install, int port, string state)
        {
            var code = NewSecret();
            lock (_lock)
            {
                _codes[code] = new PendingSignIn(challenge, install);
            }
            return Results.Redirect($"http://127.0.0.1:{port}/callback?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
        }

        private async Task<IResult> ExchangeTokenAsync(HttpRequest request)
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var code = body.RootElement.GetProperty("code").GetString() ?? string.Empty;
            var verifier = body.RootElement.GetProperty("verifier").GetString() ?? string.Empty;
            lock (_lock)
            {
                // The code is spent by the first exchange, whether or not the verifier matches.
                if (!_codes.Remove(code, out var pending) || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != pending.Challenge)
                {
                    return Error(400, "CODE_INVALID", "Sign-in code is unknown, used or does not match the verifier.");
                }

                var account = GetAccount(pending.InstallId);
                var token = NewSecret();
                _tokens[token] = account;
                return Results.Json(new
                {
                    token,
                    license = new { user = new { name = account.Name, email = account.Email }, plan = new { name = account.PlanName } }
                });
            }
        }

        private async Task<IResult> StatusAsync(HttpRequest request)
        {
            int delayMs;
            lock (_lock)
            {
                _statusDelaysMs.TryDequeue(out delayMs);
            }
            await Task.Delay(delayMs);
            lock (_lock)
            {
                if (!_tokens.TryGetValue(Bearer(request), out var account))
                {
                    return Results.Json(new { message = "Unknown or signed-out device token." }, statusCode: 401);
                }

                return Results.Json(new
                {
                    ok = true,
                    userId = account.InstallId,
                    email = account.Email,
                    name = account.Name,
                    accountStatus = account.Status,
                    product = "gamers-translate",
                    planName = account.PlanName,
                    remainingSeconds = account.BalanceSeconds,
                    usedSeconds = account.UsedSeconds,
                    afkIdlePauseSeconds = account.AfkIdlePauseSeconds,
                    maintenanceMode = false,
                    latestAppVersion = AppVersion,
                    minRequiredVersion = AppVersion,
                    forceUpdate = false,
                    downloadUrl = BaseUrl(request) + "/software/gamers-translate",
                    updateRequired = false,
                    relayUrl = BaseUrl(request)
                });
            }
        }

        private IResult IssueTicket(HttpRequest request)
        {
            lock (_lock)
            {
                if (!_tokens.TryGetValue(Bearer(request), out var account))
                {
                    return Results.Json(new { message = "Unknown or signed-out device token." }, statusCode: 401);
                }
                if (account.Status == "suspended")
                {
                    return Error(403, "ACCOUNT_SUSPENDED", "This Fennovex account is suspended.");
                }
                if (account.BalanceSeconds <= 0)
                {
                    return Error(402, "QUOTA_EXCEEDED", "No translation time left.");
                }

                var ticket = new Ticket(account, DateTimeOffset.UtcNow.AddMinutes(10));
                var id = NewSecret();
                _tickets[id] = ticket;
                return Results.Json(new
                {
                    ticket = id,
                    relayUrl = BaseUrl(request),
                    expiresAt = ticket.ExpiresAt,
                    maxSeconds = 30,
                    balanceSeconds = account.BalanceSeconds,
                    idlePauseMinutes = account.AfkIdlePauseSeconds / 60,
                    app = new { latestVersion = AppVersion, minVersion = AppVersion, forceUpdate = false, downloadUrl = BaseUrl(request) + "/software/gamers-translate" }
                });
            }
        }

        private IResult SignOut(HttpRequest request)
        {
            lock (_lock)
            {
                return _tokens.Remove(Bearer(request))
                    ? Results.Json(new { ok = true })
                    : Results.Json(new { message = "Unknown or signed-out device token." }, statusCode: 401);
            }
        }

        /// <summary>
        /// Charges the clip's whole seconds (rounded up) and answers text computed from its length
        /// and level; a clip quieter than -45 dBFS RMS holds no speech.
        /// </summary>
        private async Task<IResult> TranslateSpeechAsync(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            var (seconds, rmsDb, peak) = MeasureWav(await ReadFileAsync(form.Files["audio"]));
            var target = form["targetLanguage"].ToString();
            int delayMs;
            lock (_lock)
            {
                _speechRequests++;
                _speechDelaysMs.TryDequeue(out delayMs);
            }
            await Task.Delay(delayMs);
            lock (_lock)
            {
                if (!_tickets.TryGetValue(Bearer(request), out var ticket) || ticket.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    return Error(401, "TICKET_INVALID", "Translation ticket is unknown or expired.");
                }

                var account = ticket.Account;
                if (account.BalanceSeconds <= 0)
                {
                    return Error(402, "QUOTA_EXCEEDED", "No translation time left.");
                }

                var charged = Math.Min(account.BalanceSeconds, (long)Math.Ceiling(seconds));
                account.BalanceSeconds -= charged;
                account.UsedSeconds += charged;
                var hasSpeech = rmsDb > -45;
                var original = $"voice clip of {seconds:0.0} seconds at {peak * 100:0} percent";
                return Results.Json(new
                {
                    ok = true,
                    hasSpeech,
                    originalText = hasSpeech ? original : string.Empty,
                    translatedText = hasSpeech ? $"({target}) {original}" : string.Empty,
                    translated = hasSpeech,
                    chargedSeconds = charged,
                    remainingSeconds = account.BalanceSeconds
                });
            }
        }

        private IResult Page(string path)
        {
            lock (_lock)
            {
                _pagesServed.Add(path);
            }
            return Results.Content($"<!doctype html><title>Fennovex stand-in</title><p>Fennovex stand-in page {path}</p>", "text/html");
        }

        /// <summary>
        /// OpenAI-compatible transcription: text plus one scored segment. A clip with no speech
        /// level gets what such models tend to say over silence, with a high no-speech score.
        /// </summary>
        private async Task<IResult> TranscribeOpenAiAsync(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            // Any model name is recorded and accepted, whereas the OpenAI API rejects a model it
            // does not offer.
            var refused = await RefuseTranscriptionAsync(request, "openai:" + form["model"]);
            if (refused != null)
            {
                return refused;
            }

            var (text, hasSpeech) = Transcript(MeasureWav(await ReadFileAsync(form.Files["file"])));
            // Segments come back whatever response_format asks for, whereas the OpenAI API returns
            // only text for its default json format and segments only for verbose_json.
            return Results.Json(new
            {
                text,
                segments = new[]
                {
                    new { text, no_speech_prob = hasSpeech ? 0.05 : 0.9, avg_logprob = hasSpeech ? -0.25 : -1.1, compression_ratio = 1.3 }
                }
            });
        }

        /// <summary>
        /// ElevenLabs-style transcription of a JSON body with base64 audio: text and words with a
        /// speaker id (speaker_1 for a clip peaking at half scale or more, else speaker_0).
        /// </summary>
        private async Task<IResult> TranscribeElevenLabsAsync(HttpRequest request)
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var refused = await RefuseTranscriptionAsync(request, "elevenlabs:" + body.RootElement.GetProperty("model_id").GetString());
            if (refused != null)
            {
                return refused;
            }

            var clip = MeasureWav(Convert.FromBase64String(body.RootElement.GetProperty("file_base64").GetString() ?? string.Empty));
            var (text, _) = Transcript(clip);
            return Results.Json(new { text, words = new[] { new { text, speaker_id = clip.Peak >= 0.5f ? "speaker_1" : "speaker_0" } } });
        }

        private async Task<IResult> RefuseTranscriptionAsync(HttpRequest request, string call)
        {
            // Any non-empty bearer key is accepted, whereas the OpenAI API answers 401 for a key
            // it does not know.
            if (string.IsNullOrEmpty(Bearer(request)))
            {
                return Results.Json(new { error = new { message = "Missing API key." } }, statusCode: 401);
            }

            int delayMs;
            lock (_lock)
            {
                _sttCalls.Add(call);
                if (_rateLimitedTranscriptions > 0)
                {
                    _rateLimitedTranscriptions--;
                    return Results.Json(new { error = new { message = "Rate limit reached." } }, statusCode: 429);
                }
                _transcriptionDelaysMs.TryDequeue(out delayMs);
            }
            await Task.Delay(delayMs);
            return null;
        }

        private static (string Text, bool HasSpeech) Transcript((double Seconds, double RmsDb, float Peak) clip)
        {
            return clip.RmsDb > -45
                ? ($"voice clip of {clip.Seconds:0.0} seconds at {clip.Peak * 100:0} percent", true)
                : ("Thank you.", false);
        }

        private static async Task<byte[]> ReadFileAsync(IFormFile file)
        {
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Length in seconds, RMS level in dBFS and peak (0 to 1) of a WAV clip.
        /// </summary>
        private static (double Seconds, double RmsDb, float Peak) MeasureWav(byte[] wav)
        {
            using var reader = new WaveFileReader(new MemoryStream(wav));
            var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
            var read = reader.ToSampleProvider().Read(samples, 0, samples.Length);
            var sumSquares = 0.0;
            var peak = 0f;
            for (var i = 0; i < read; i++)
            {
                sumSquares += samples[i] * samples[i];
                peak = Math.Max(peak, Math.Abs(samples[i]));
            }
            var rms = read == 0 ? 0 : Math.Sqrt(sumSquares / read);
            return (reader.TotalTime.TotalSeconds, 20 * Math.Log10(Math.Max(rms, 1e-9)), peak);
        }

        private Account GetAccount(string installId)
        {
            if (!_accounts.TryGetValue(installId, out var account))
            {
                account = new Account(installId);
                _accounts[installId] = account;
            }
            return account;
        }

        private static IResult Error(int statusCode, string code, string message)
        {
            return Results.Json(new { code, message }, statusCode: statusCode);
        }

        private static string Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : string.Empty;
        }

        private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        private static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(24));

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private sealed record PendingSignIn(string Challenge, string InstallId);

        private sealed class Account
        {
            public Account(string installId)
            {
                InstallId = installId;
                Name = "Stand-in Gamer " + installId.Substring(0, Math.Min(6, installId.Length));
                Email = $"gamer-{installId}@fennovex-stand-in.invalid";
            }

            public string InstallId { get; }
            public string Name { get; }
            public string Email { get; }
            public string PlanName => "Pay-as-you-go (stand-in)";
            public string Status { get; set; } = "active";
            public long BalanceSeconds { get; set; }
            public long UsedSeconds { get; set; }
            public int AfkIdlePauseSeconds { get; set; } = 300;
        }

        private sealed class Ticket
        {
            public Ticket(Account account, DateTimeOffset expiresAt)
            {
                Account = account;
                ExpiresAt = expiresAt;
            }

            public Account Account { get; }
            public DateTimeOffset ExpiresAt { get; set; }
        }
    }
}
