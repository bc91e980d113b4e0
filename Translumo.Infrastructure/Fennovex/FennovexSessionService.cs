/*
 * Keeps a device signed in to a remote account API and sends recorded speech to a relay for
 * translation. Browser sign-in uses a PKCE-style flow: a random verifier and its SHA-256
 * challenge, a loopback TCP listener that receives the redirect, then an exchange of code for a
 * long-lived device token, which DpapiSecretStore persists. A three-minute polling loop and
 * on-demand refreshes replace a shared status snapshot, and ticket and speech responses patch that
 * snapshot between polls. Translations use a short-lived ticket that is cached and reused until 45
 * seconds before it expires. A translation is retried once with a fresh ticket after
 * invalid-ticket or quota errors. All mutable fields sit behind _stateLock, while two semaphores
 * serialise status refreshes and ticket fetches; API errors become codes that set flags, drop the
 * ticket or the whole session, and raise StateChanged and TranslationBlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Translumo.Infrastructure.Fennovex
{
    public sealed class FennovexSessionService : IDisposable
    {
        /// <summary>
        /// Case-insensitive matching lets camelCase JSON bind to the Pascal-case model properties;
        /// the same options also serialise the token request.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Source tags must be bare two- or three-letter lower-case codes. NormalizeSourceLanguage
        /// strips any region before testing, and a failing value is sent as no source at all rather
        /// than rejected.
        /// </summary>
        private static readonly Regex SourceLanguageRegex = new Regex("^[a-z]{2,3}$", RegexOptions.Compiled);
        /// <summary>
        /// A region of two to four letters in any case may follow a dash, e.g. "pt-BR" or
        /// "zh-Hant"; the base part must be lower case, which NormalizeTargetLanguage ensures.
        /// </summary>
        private static readonly Regex TargetLanguageRegex = new Regex("^[a-z]{2,3}(-[A-Za-z]{2,4})?$", RegexOptions.Compiled);

        /// <summary>
        /// When FENNOVEX_BASE_URL is set, every Fennovex address below keeps its path but goes to
        /// that base URL instead, e.g. http://127.0.0.1:5080/v1/app/status.
        /// </summary>
        private static readonly string? BaseUrlOverride = Environment.GetEnvironmentVariable("FENNOVEX_BASE_URL")?.TrimEnd('/');
        /// <summary>
        /// Static initialisers run in textual order, so BaseUrlOverride is already set when
        /// AtBaseUrl runs here; each address below keeps only its path when the override is
        /// present.
        /// </summary>
        private static readonly string ApiBaseUrl = AtBaseUrl("https://api.fennovex.com/v1");
        private static readonly string DefaultRelayUrl = AtBaseUrl("https://relay.fennovex.com");
        private static readonly string ConnectLandingPage = AtBaseUrl("https://fennovex.com/connect");
        /// <summary>
        /// Sent as the product parameter of the connect page; it is not an address, so it does not
        /// pass through AtBaseUrl.
        /// </summary>
        private const string ProductSlug = "gamers-translate";
        private static readonly string ProductPageUrl = AtBaseUrl("https://fennovex.com/software/gamers-translate");
        private static readonly string AccountUrl = AtBaseUrl("https://fennovex.com/account");
        private static readonly string DevicesUrl = AtBaseUrl("https://fennovex.com/account/devices");
        /// <summary>
        /// Checked in TranslateSpeechAsync before any network call: 4 × 1024 × 1024 = 4,194,304
        /// bytes, and anything longer throws AUDIO_TOO_LARGE.
        /// </summary>
        private const int MaxAudioBytes = 4 * 1024 * 1024;

        private readonly ILogger<FennovexSessionService>? _logger;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Serialises EnsureValidTicketAsync, so concurrent translations wait for one ticket fetch
        /// and then reuse its cached result.
        /// </summary>
        private readonly SemaphoreSlim _ticketLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serialises RefreshStatusAsync between the polling loop, InitializeAsync and the end of
        /// the connect flow.
        /// </summary>
        private readonly SemaphoreSlim _statusLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards every mutable field below; it is held only for short synchronous updates, and
        /// events are raised after it is released.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// Owns the current browser connect attempt; each new ConnectWithBrowserAsync cancels and
        /// replaces it, and CancelConnect cancels it.
        /// </summary>
        private CancellationTokenSource? _connectCts;
        /// <summary>
        /// Becomes non-null when the polling loop starts, and that is what stops
        /// StartStatusPollingLoop from launching a second loop.
        /// </summary>
        private CancellationTokenSource? _pollCts;

        /// <summary>
        /// Bearer token from the code exchange, also kept in DpapiSecretStore; null or whitespace
        /// means not connected.
        /// </summary>
        private string? _deviceToken;
        /// <summary>
        /// Short-lived relay ticket. Every blocking error, sign-in and sign-out clears it, so the
        /// next translation fetches a new one.
        /// </summary>
        private FennovexTicketResponse? _cachedTicket;
        /// <summary>
        /// Latest status response; ticket and speech responses patch its balance, usage, relay
        /// address and idle pause in place between polls.
        /// </summary>
        private FennovexStatusResponse? _currentStatus;
        /// <summary>
        /// License from the token exchange, used as a fallback for name, email and plan while the
        /// status has none.
        /// </summary>
        private FennovexLicenseAnswer? _lastTokenLicense;
        private string? _lastErrorCode;
        private string? _lastErrorMessage;
        private string? _lastNotice;
        /// <summary>
        /// Checked before the status and ticket values in DownloadUrl and MinRequiredVersion; both
        /// refresh and update errors set them.
        /// </summary>
        private string? _overrideDownloadUrl;
        private string? _overrideMinVersion;
        private bool _isConnectInProgress;
        /// <summary>
        /// These three flags are ORed with the matching status fields in the properties above, so
        /// either source can block translation; a successful refresh overwrites all three from the
        /// new status.
        /// </summary>
        private bool _isSuspended;
        private bool _isUpdateRequired;
        private bool _isMaintenanceMode;
        private bool _disposed;

        /// <summary>
        /// Raised after state changes, outside _stateLock, on whichever thread made the change,
        /// which for polling is a thread-pool thread.
        /// </summary>
        public event EventHandler? StateChanged;
        /// <summary>
        /// Raised for suspension, required update, maintenance, revoked session and an exhausted
        /// balance; relay errors that TranslateSpeechAsync retries do not raise it on the first
        /// attempt.
        /// </summary>
        public event EventHandler<FennovexTranslationStopEventArgs>? TranslationBlocked;

        public string AppVersion => "2.0.3";
        /// <summary>
        /// Install identifier from DpapiSecretStore, sent on the connect page and in the token
        /// request.
        /// </summary>
        public string InstallId { get; }

        /// <summary>
        /// Loads any saved token, so IsConnected can be true at once without a network call; status
        /// is only fetched by InitializeAsync, polling or a connect.
        /// </summary>
        public FennovexSessionService(ILogger<FennovexSessionService>? logger = null)
        {
            _logger = logger;
            InstallId = DpapiSecretStore.GetOrCreateInstallId();
            _deviceToken = DpapiSecretStore.LoadDeviceToken();
            // The 45-second client limit sits above the 5 to 30 second linked timeouts each
            // request sets, so those normally fire first.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(45)
            };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("GamersTranslate/" + AppVersion);
        }

        public bool IsConnected
        {
            get
            {
                lock (_stateLock)
                {
                    return !string.IsNullOrWhiteSpace(_deviceToken);
                }
            }
        }

        public bool IsConnectInProgress
        {
            get
            {
                lock (_stateLock)
                {
                    return _isConnectInProgress;
                }
            }
        }

        public bool IsSuspended
        {
            get
            {
                lock (_stateLock)
                {
                    // Suspension comes from the flag set by errors or from the status text,
                    // compared without regard to case.
                    return _isSuspended || string.Equals(_currentStatus?.AccountStatus, "suspended", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        public bool IsUpdateRequired
        {
            get
            {
                lock (_stateLock)
                {
                    // The update-required and force-update status fields both count, as does the
                    // flag set by a ticket or an update error.
                    return _isUpdateRequired || _currentStatus?.UpdateRequired == true || _currentStatus?.ForceUpdate == true;
                }
            }
        }

        public bool IsMaintenanceMode
        {
            get
            {
                lock (_stateLock)
                {
                    return _isMaintenanceMode || _currentStatus?.MaintenanceMode == true;
                }
            }
        }

        public long RemainingSeconds
        {
            get
            {
                lock (_stateLock)
                {
                    // The status balance wins; before any status arrives the ticket balance is
                    // used, and with neither the result is 0, which makes IsQuotaExceeded true
                    // while connected.
                    return _currentStatus?.RemainingSeconds ?? _cachedTicket?.BalanceSeconds ?? 0;
                }
            }
        }

        public long UsedSeconds
        {
            get
            {
                lock (_stateLock)
                {
                    return _currentStatus?.UsedSeconds ?? 0;
                }
            }
        }

        public int AfkIdlePauseSeconds
        {
            get
            {
                lock (_stateLock)
                {
                    // Order of precedence: status seconds, then ticket minutes × 60, then 300.
                    // E.g. with no positive status value and a ticket of 2 minutes the result is
                    // 120.
                    if (_currentStatus?.AfkIdlePauseSeconds > 0)
                    {
                        return _currentStatus.AfkIdlePauseSeconds;
                    }

                    if (_cachedTicket?.IdlePauseMinutes > 0)
                    {
                        return _cachedTicket.IdlePauseMinutes * 60;
                    }

                    return 5 * 60; // Default 5 mins
                }
            }
        }

        public bool IsQuotaExceeded
        {
            get
            {
                // Counts as out of quota only when connected and no other block applies, so a
                // suspended or maintenance state is not reported as a quota problem; each property
                // takes the lock on its own.
                return IsConnected && !IsSuspended && !IsUpdateRequired && !IsMaintenanceMode && RemainingSeconds <= 0;
            }
        }

        public bool CanTranslate
        {
            get
            {
                // Differs from IsQuotaExceeded only in the balance test, so while connected and
                // unblocked exactly one of them holds for a given balance.
                return IsConnected && !IsSuspended && !IsUpdateRequired && !IsMaintenanceMode && RemainingSeconds > 0;
            }
        }

        public string UserDisplayName
        {
            get
            {
                lock (_stateLock)
                {
                    // FirstNonEmpty trims and skips blank values, so a blank status name falls
                    // back to the license name, then to either email, then to the fixed label.
                    return FirstNonEmpty(
                        _currentStatus?.Name,
                        _lastTokenLicense?.User?.Name,
                        _currentStatus?.Email,
                        _lastTokenLicense?.User?.Email,
                        "Connected Gamer");
                }
            }
        }

        public string UserEmail
        {
            get
            {
                lock (_stateLock)
                {
                    return FirstNonEmpty(
                        _currentStatus?.Email,
                        _lastTokenLicense?.User?.Email,
                        string.Empty);
                }
            }
        }

        public string PlanName
        {
            get
            {
                lock (_stateLock)
                {
                    // Fixed label used when neither the status nor the license names a plan.
                    return FirstNonEmpty(
                        _currentStatus?.PlanName,
                        _lastTokenLicense?.Plan?.Name,
                        "Pay-as-you-go");
                }
            }
        }

        public string? LastErrorCode
        {
            get
            {
                lock (_stateLock)
                {
                    return _lastErrorCode;
                }
            }
        }

        public string? LastErrorMessage
        {
            get
            {
                lock (_stateLock)
                {
                    return _lastErrorMessage;
                }
            }
        }

        public string? LastNotice
        {
            get
            {
                lock (_stateLock)
                {
                    return _lastNotice;
                }
            }
        }

        public string DownloadUrl
        {
            get
            {
                lock (_stateLock)
                {
                    // The override comes first, so an update error's download link beats the
                    // status; the product page is the last fallback, which gives OpenDownloadPage
                    // an address when the server sent none.
                    return FirstNonEmpty(
                        _overrideDownloadUrl,
                        _currentStatus?.DownloadUrl,
                        _cachedTicket?.App?.DownloadUrl,
                        ProductPageUrl);
                }
            }
        }

        public string MinRequiredVersion
        {
            get
            {
                lock (_stateLock)
                {
                    return FirstNonEmpty(
                        _overrideMinVersion,
                        _currentStatus?.MinRequiredVersion,
                        _cachedTicket?.App?.MinVersion,
                        string.Empty);
                }
            }
        }

        public string LatestAppVersion
        {
            get
            {
                lock (_stateLock)
                {
                    // Falls back to the running version, so with no server data the latest and
                    // current versions read the same.
                    return FirstNonEmpty(
                        _currentStatus?.LatestAppVersion,
                        _cachedTicket?.App?.LatestVersion,
                        AppVersion);
                }
            }
        }

        public string MaintenanceMessage
        {
            get
            {
                lock (_stateLock)
                {
                    // Falls back to the last error message, which refresh and error handling fill
                    // with the maintenance text when maintenance is on.
                    return FirstNonEmpty(
                        _currentStatus?.MaintenanceMessage,
                        _lastErrorMessage,
                        string.Empty);
                }
            }
        }

        /// <summary>
        /// Polling starts first so it also serves a session connected later; the loop skips ticks
        /// without a token, and only a saved token triggers the immediate refresh.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            StartStatusPollingLoop();
            if (IsConnected)
            {
                await RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The first call creates _pollCts; later calls, and calls after Dispose, return without
        /// starting another loop.
        /// </summary>
        public void StartStatusPollingLoop()
        {
            lock (_stateLock)
            {
                if (_pollCts != null || _disposed)
                {
                    return;
                }

                _pollCts = new CancellationTokenSource();
            }

            var token = _pollCts.Token;
            // Runs on the thread pool and is never awaited; cancelling _pollCts, which only
            // Dispose does, ends it through the OperationCanceledException catch.
            _ = Task.Run(async () =>
            {
                // The first tick comes three minutes after start, which is why InitializeAsync
                // does its own refresh straight away.
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(3));
                try
                {
                    // Refresh failures are caught inside RefreshStatusAsync and return false, so a
                    // failed poll leaves the loop running for the next tick.
                    while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                    {
                        if (IsConnected)
                        {
                            await RefreshStatusAsync(token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Only cancels; the connect flow's catch records CONNECT_TIMEOUT and its finally clears
        /// the in-progress flag.
        /// </summary>
        public void CancelConnect()
        {
            lock (_stateLock)
            {
                _connectCts?.Cancel();
            }
        }

        /// <summary>
        /// Failures inside the flow return false with LastErrorCode set instead of throwing. True
        /// means the token was saved and a session still exists after the follow-up refresh, which
        /// can clear it on SESSION_REVOKED.
        /// </summary>
        public async Task<bool> ConnectWithBrowserAsync(CancellationToken externalToken = default)
        {
            CancellationTokenSource connectCts;
            lock (_stateLock)
            {
                // Starting again cancels the previous attempt, whose pending wait then ends
                // through its own cancellation catch.
                _connectCts?.Cancel();
                _connectCts?.Dispose();
                _connectCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
                // Caps the whole flow, including the wait for the browser, at five minutes; the
                // caller's token or CancelConnect can end it sooner.
                _connectCts.CancelAfter(TimeSpan.FromMinutes(5));
                connectCts = _connectCts;
                _isConnectInProgress = true;
                _lastErrorCode = null;
                _lastErrorMessage = null;
            }

            RaiseStateChanged();

            TcpListener? listener = null;

            try
            {
                // Thirty-two random bytes become a 43-character base64url verifier that stays
                // local; only its SHA-256 challenge goes in the URL, and the verifier goes later
                // to the token exchange.
                var codeVerifier = CreateBase64UrlToken(32);
                var challenge = ComputeS256Challenge(codeVerifier);
                // Twenty-four bytes give a 32-character value that the callback must echo exactly.
                var stateToken = CreateBase64UrlToken(24);

                // Port 0 lets the OS choose a free loopback port, which is read back and put in
                // the connect URL as the redirect target.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var loopbackPort = ((IPEndPoint)listener.LocalEndpoint).Port;

                var deviceName = SanitizeDeviceName(Environment.MachineName);
                // Builds numbered 22000 and above are reported as Windows 11 and all others as
                // Windows 10.
                var osName = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";

                var connectUrl = $"{ConnectLandingPage}?product={Uri.EscapeDataString(ProductSlug)}&challenge={Uri.EscapeDataString(challenge)}&install={Uri.EscapeDataString(InstallId)}&name={Uri.EscapeDataString(deviceName)}&os={Uri.EscapeDataString(osName)}&port={loopbackPort}&state={Uri.EscapeDataString(stateToken)}";
                OpenExternalUrl(connectUrl);

                // The callback returns either a non-blank code or an error text, never neither,
                // which the null-forgiving use of the code below relies on.
                var (authorizationCode, callbackError) = await WaitForLoopbackCallbackAsync(listener, stateToken, connectCts.Token).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(callbackError))
                {
                    // Any callback failure, including a state mismatch or an error from the
                    // browser side, is recorded as CONNECT_CANCELLED with the callback's text.
                    SetError("CONNECT_CANCELLED", callbackError);
                    return false;
                }

                var exchange = await ExchangeCodeForTokenAsync(authorizationCode!, codeVerifier, connectCts.Token).ConfigureAwait(false);
                if (exchange == null || string.IsNullOrWhiteSpace(exchange.Token))
                {
                    SetError("TOKEN_EXCHANGE_FAILED", "Fennovex did not return a device token.");
                    return false;
                }

                // Saved to the store before memory is updated, so a restart reloads the token in
                // the constructor whatever the refresh below returns.
                DpapiSecretStore.SaveDeviceToken(exchange.Token);

                lock (_stateLock)
                {
                    _deviceToken = exchange.Token;
                    _lastTokenLicense = exchange.License;
                    // Drops any ticket from an earlier session so the next translation fetches one
                    // for this token.
                    _cachedTicket = null;
                    _isSuspended = false;
                    _lastErrorCode = null;
                    _lastErrorMessage = null;
                }

                RaiseStateChanged();
                await RefreshStatusAsync(connectCts.Token).ConfigureAwait(false);
                return IsConnected;
            }
            catch (OperationCanceledException)
            {
                // Reached on the five-minute limit, CancelConnect, caller cancellation, a
                // replacing attempt, or an HTTP timeout during the exchange.
                SetError("CONNECT_TIMEOUT", "Browser sign-in was cancelled or timed out.");
                return false;
            }
            catch (FennovexApiException ex)
            {
                // Exchange errors use the same code mapping but raise no TranslationBlocked, since
                // no translation was running.
                HandleApiException(ex, notifyTranslationBlocked: false);
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Fennovex browser connect flow failed");
                SetError("CONNECT_FAILED", ex.Message);
                return false;
            }
            finally
            {
                // Stopping the listener must not throw out of the finally, or it would hide the
                // result and skip the flag reset below.
                try
                {
                    listener?.Stop();
                }
                catch
                {
                }

                lock (_stateLock)
                {
                    _isConnectInProgress = false;
                }

                RaiseStateChanged();
            }
        }

        /// <summary>
        /// True only when a status was received and applied; false with no token, on HTTP errors
        /// already passed to HandleApiException, or on other failures recorded as NETWORK_ERROR.
        /// </summary>
        public async Task<bool> RefreshStatusAsync(CancellationToken cancellationToken = default)
        {
            string? token;
            lock (_stateLock)
            {
                token = _deviceToken;
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // The wait sits before the try, so the finally releases only a slot that was taken; a
            // cancelled wait throws to the caller.
            await _statusLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl + "/app/status");
                AddStandardHeaders(request, token);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The 15-second limit is linked to the caller's token; when it alone fires, the
                // filtered catch below does not match and the general catch records a network
                // error.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

                using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var ex = ParseApiException(response.StatusCode, json);
                    HandleApiException(ex, notifyTranslationBlocked: true);
                    return false;
                }

                var statusResponse = JsonSerializer.Deserialize<FennovexStatusResponse>(json, JsonOptions);
                // A literal JSON null body deserialises to null and returns false without touching
                // any state.
                if (statusResponse == null)
                {
                    return false;
                }

                string? blockedCode = null;
                string? blockedMessage = null;

                lock (_stateLock)
                {
                    // The new status fully replaces the flags and overrides, so it can lift a
                    // suspension, update or maintenance block an earlier error set, and null
                    // overrides fall back to status and ticket values.
                    _currentStatus = statusResponse;
                    _isSuspended = string.Equals(statusResponse.AccountStatus, "suspended", StringComparison.OrdinalIgnoreCase);
                    _isMaintenanceMode = statusResponse.MaintenanceMode;
                    _isUpdateRequired = statusResponse.UpdateRequired || statusResponse.ForceUpdate;
                    _overrideDownloadUrl = statusResponse.DownloadUrl;
                    _overrideMinVersion = statusResponse.MinRequiredVersion;

                    // Only one reason is recorded, in the order update, maintenance, suspension,
                    // quota. E.g. maintenance plus a zero balance gives MAINTENANCE_MODE; quota
                    // alone sets the error but raises no TranslationBlocked.
                    if (_isUpdateRequired)
                    {
                        _lastErrorCode = "UPDATE_REQUIRED";
                        _lastErrorMessage = "Gamers Translate needs an update (minimum v" + FirstNonEmpty(statusResponse.MinRequiredVersion, "latest") + ").";
                        blockedCode = _lastErrorCode;
                        blockedMessage = _lastErrorMessage;
                    }
                    else if (_isMaintenanceMode)
                    {
                        _lastErrorCode = "MAINTENANCE_MODE";
                        _lastErrorMessage = FirstNonEmpty(statusResponse.MaintenanceMessage, "Fennovex relay is temporarily in maintenance mode.");
                        blockedCode = _lastErrorCode;
                        blockedMessage = _lastErrorMessage;
                    }
                    else if (_isSuspended)
                    {
                        _lastErrorCode = "ACCOUNT_SUSPENDED";
                        _lastErrorMessage = "This Fennovex account is suspended.";
                        blockedCode = _lastErrorCode;
                        blockedMessage = _lastErrorMessage;
                    }
                    else if (statusResponse.RemainingSeconds <= 0)
                    {
                        _lastErrorCode = "QUOTA_EXCEEDED";
                        _lastErrorMessage = "Your translation time balance has reached 0. Buy time on fennovex.com to continue.";
                    }
                    else
                    {
                        _lastErrorCode = null;
                        _lastErrorMessage = null;
                    }
                }

                // Events fire after the lock is released, StateChanged before TranslationBlocked.
                RaiseStateChanged();

                if (!string.IsNullOrEmpty(blockedCode))
                {
                    RaiseTranslationBlocked(blockedCode, blockedMessage, true);
                }

                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to refresh Fennovex app status");
                // Any other failure, including a request timeout and malformed JSON, is shown as a
                // network error; the last known status is kept.
                SetError("NETWORK_ERROR", "Unable to reach api.fennovex.com to verify your balance.");
                return false;
            }
            finally
            {
                _statusLock.Release();
            }
        }

        public async Task<FennovexTicketResponse> EnsureValidTicketAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        {
            // Waits before the try, as in RefreshStatusAsync, so the finally never releases a slot
            // it did not take.
            await _ticketLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The cached ticket is read once into a local; _ticketLock serialises callers of
                // this method, but other paths may null the field under _stateLock at any time.
                var cachedTicket = _cachedTicket;
                // forceRefresh fetches a new ticket even when the cached one is still inside its
                // expiry margin.
                if (!forceRefresh && IsTicketReusable(cachedTicket))
                {
                    return cachedTicket!;
                }

                string? token;
                lock (_stateLock)
                {
                    token = _deviceToken;
                }

                if (string.IsNullOrWhiteSpace(token))
                {
                    // Thrown directly without HandleApiException, so no state changes and no
                    // events are raised for a missing token.
                    throw new FennovexApiException(HttpStatusCode.Unauthorized, "SESSION_REVOKED", "Connect your Fennovex account before translating.");
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/app/ticket");
                AddStandardHeaders(request, token);
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

                using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var ex = ParseApiException(response.StatusCode, json);
                    HandleApiException(ex, notifyTranslationBlocked: true);
                    // State is updated and events raised before the same exception reaches the
                    // caller.
                    throw ex;
                }

                var ticketResponse = JsonSerializer.Deserialize<FennovexTicketResponse>(json, JsonOptions);
                // A blank ticket value counts as no ticket, matching IsTicketReusable.
                if (ticketResponse == null || string.IsNullOrWhiteSpace(ticketResponse.Ticket))
                {
                    throw new FennovexApiException(HttpStatusCode.BadGateway, "UPSTREAM_ERROR", "Fennovex did not return a valid translation ticket.");
                }

                lock (_stateLock)
                {
                    _cachedTicket = ticketResponse;
                    _lastNotice = ticketResponse.Notice;
                    // Patches the status so RemainingSeconds, the relay address and
                    // AfkIdlePauseSeconds follow the ticket without waiting for a poll; e.g. 10
                    // idle minutes become 600 seconds. With no status yet, those properties read
                    // the cached ticket.
                    if (_currentStatus != null)
                    {
                        _currentStatus.RemainingSeconds = ticketResponse.BalanceSeconds;
                        if (!string.IsNullOrWhiteSpace(ticketResponse.RelayUrl))
                        {
                            _currentStatus.RelayUrl = ticketResponse.RelayUrl;
                        }
                        if (ticketResponse.IdlePauseMinutes > 0)
                        {
                            _currentStatus.AfkIdlePauseSeconds = ticketResponse.IdlePauseMinutes * 60;
                        }
                    }

                    // A forced update in the ticket sets the update flag and its links, yet the
                    // ticket is still cached and returned.
                    if (ticketResponse.App?.ForceUpdate == true)
                    {
                        _isUpdateRequired = true;
                        _overrideDownloadUrl = ticketResponse.App.DownloadUrl;
                        _overrideMinVersion = ticketResponse.App.MinVersion;
                    }

                    // A ticket fetch that succeeds clears any earlier error, including a
                    // NETWORK_ERROR left by a failed refresh.
                    _lastErrorCode = null;
                    _lastErrorMessage = null;
                }

                RaiseStateChanged();
                return ticketResponse;
            }
            finally
            {
                _ticketLock.Release();
            }
        }

        /// <summary>
        /// Checks input locally, gets a ticket and sends the audio; on TICKET_INVALID or
        /// QUOTA_EXCEEDED from the relay it retries exactly once with a forced new ticket, and any
        /// failure of that retry reaches the caller.
        /// </summary>
        public async Task<FennovexSpeechResponse> TranslateSpeechAsync(
            byte[] wavBytes,
            string? sourceLanguage,
            string targetLanguage,
            IReadOnlyList<string>? contextLines,
            CancellationToken cancellationToken = default)
        {
            if (wavBytes == null || wavBytes.Length == 0)
            {
                // Null or empty audio is not sent and costs nothing; it is answered locally as a
                // success without speech.
                return new FennovexSpeechResponse { Ok = true, HasSpeech = false, ChargedSeconds = 0 };
            }

            if (wavBytes.Length > MaxAudioBytes)
            {
                throw new FennovexApiException(HttpStatusCode.RequestEntityTooLarge, "AUDIO_TOO_LARGE", "Audio segment exceeded the 4 MB relay limit and was skipped.");
            }

            // Blank becomes "en" and "PT-br" becomes "pt-br", which passes since the region may be
            // any case; a value such as "english" fails and throws BAD_LANGUAGE.
            var normalizedTarget = NormalizeTargetLanguage(targetLanguage);
            if (!TargetLanguageRegex.IsMatch(normalizedTarget))
            {
                throw new FennovexApiException(HttpStatusCode.BadRequest, "BAD_LANGUAGE", $"Unsupported target language '{targetLanguage}'.");
            }

            // Never throws: an unusable source becomes empty and the field is left out of the
            // request.
            var normalizedSource = NormalizeSourceLanguage(sourceLanguage);
            var serializedContext = SerializeContextLines(contextLines);

            var ticket = await EnsureValidTicketAsync(false, cancellationToken).ConfigureAwait(false);

            try
            {
                return await SendSpeechToRelayAsync(ticket, wavBytes, normalizedSource, normalizedTarget, serializedContext, cancellationToken).ConfigureAwait(false);
            }
            catch (FennovexApiException ex) when (
                string.Equals(ex.ErrorCode, "TICKET_INVALID", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ex.ErrorCode, "QUOTA_EXCEEDED", StringComparison.OrdinalIgnoreCase))
            {
                InvalidateCachedTicket();
                // A forced fetch skips the cache; with a truly empty balance the ticket request
                // itself fails, and that error, with its TranslationBlocked, reaches the caller.
                var refreshed = await EnsureValidTicketAsync(true, cancellationToken).ConfigureAwait(false);
                return await SendSpeechToRelayAsync(refreshed, wavBytes, normalizedSource, normalizedTarget, serializedContext, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The server call is best effort with a five-second limit; the local session is cleared
        /// whatever happens, including offline.
        /// </summary>
        public async Task SignOutAsync(CancellationToken cancellationToken = default)
        {
            string? token;
            lock (_stateLock)
            {
                token = _deviceToken;
            }

            if (!string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/app/sign-out");
                    AddStandardHeaders(request, token);
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

                    using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Best-effort Fennovex sign-out call failed; clearing local token anyway");
                }
            }

            // Null code and message also clear any last error.
            ClearLocalSession(null, null);
        }

        /// <summary>
        /// E.g. 3725 gives "1h 02m" with the seconds dropped, 125 gives "2m 05s", 45 gives "45s",
        /// and zero or a negative gives "0m".
        /// </summary>
        public static string FormatDuration(long totalSeconds)
        {
            if (totalSeconds <= 0)
            {
                return "0m";
            }

            var hours = totalSeconds / 3600;
            var minutes = (totalSeconds % 3600) / 60;
            var seconds = totalSeconds % 60;

            if (hours > 0)
            {
                return $"{hours}h {minutes:D2}m";
            }
            if (minutes > 0)
            {
                return $"{minutes}m {seconds:D2}s";
            }

            return $"{seconds}s";
        }

        public void OpenPricingPage()
        {
            // The anchor is added after any base-URL override, since ProductPageUrl already
            // includes it.
            OpenExternalUrl(ProductPageUrl + "#pricing");
        }

        public void OpenAccountDashboard()
        {
            OpenExternalUrl(AccountUrl);
        }

        public void OpenManageDevices()
        {
            OpenExternalUrl(DevicesUrl);
        }

        public void OpenProductPage()
        {
            OpenExternalUrl(ProductPageUrl);
        }

        public void OpenDownloadPage()
        {
            OpenExternalUrl(DownloadUrl);
        }

        /// <summary>
        /// The relay call carries the ticket as its bearer, not the device token.
        /// </summary>
        private async Task<FennovexSpeechResponse> SendSpeechToRelayAsync(
            FennovexTicketResponse ticket,
            byte[] wavBytes,
            string normalizedSource,
            string normalizedTarget,
            string? serializedContext,
            CancellationToken cancellationToken)
        {
            // Relay address precedence: ticket, then status, then the default, with a trailing
            // slash trimmed before the fixed path is added.
            var relayUrl = FirstNonEmpty(ticket.RelayUrl, _currentStatus?.RelayUrl, DefaultRelayUrl)
                .TrimEnd('/') + "/v1/translate/speech";

            // Disposing the multipart content also disposes the parts added to it.
            using var multipart = new MultipartFormDataContent();

            var audioContent = new ByteArrayContent(wavBytes);
            audioContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            multipart.Add(audioContent, "audio", "segment.wav");

            multipart.Add(new StringContent(normalizedTarget, Encoding.UTF8), "targetLanguage");
            // An empty source, which means auto or unusable, leaves the field out, and null
            // context does the same.
            if (!string.IsNullOrEmpty(normalizedSource))
            {
                multipart.Add(new StringContent(normalizedSource, Encoding.UTF8), "sourceLanguage");
            }
            if (!string.IsNullOrEmpty(serializedContext))
            {
                multipart.Add(new StringContent(serializedContext, Encoding.UTF8), "contextLines");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, relayUrl);
            AddStandardHeaders(request, ticket.Ticket);
            request.Content = multipart;

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A 30-second limit linked to the caller's token covers the upload, the translation
            // and reading the reply.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));

            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var ex = ParseApiException(response.StatusCode, json);
                // TICKET_INVALID and QUOTA_EXCEEDED are left to the retry in TranslateSpeechAsync,
                // so they raise no TranslationBlocked here; every other error does.
                var treatAsGlobalBlock = !string.Equals(ex.ErrorCode, "TICKET_INVALID", StringComparison.OrdinalIgnoreCase) &&
                                         !string.Equals(ex.ErrorCode, "QUOTA_EXCEEDED", StringComparison.OrdinalIgnoreCase);
                HandleApiException(ex, notifyTranslationBlocked: treatAsGlobalBlock);
                throw ex;
            }

            var speech = JsonSerializer.Deserialize<FennovexSpeechResponse>(json, JsonOptions);
            if (speech == null)
            {
                throw new FennovexApiException(HttpStatusCode.BadGateway, "UPSTREAM_ERROR", "Empty response returned from Fennovex relay.");
            }

            var emitQuotaExhausted = false;
            string? blockedMessage = null;
            lock (_stateLock)
            {
                if (_currentStatus != null)
                {
                    // A negative balance is clamped to 0 in both status and ticket, and a missing
                    // one leaves both unchanged; charged seconds are added to usage locally until
                    // the next status replaces it.
                    if (speech.RemainingSeconds.HasValue)
                    {
                        _currentStatus.RemainingSeconds = Math.Max(0, speech.RemainingSeconds.Value);
                    }
                    if (speech.ChargedSeconds > 0)
                    {
                        _currentStatus.UsedSeconds += speech.ChargedSeconds;
                    }
                }

                if (_cachedTicket != null && speech.RemainingSeconds.HasValue)
                {
                    _cachedTicket.BalanceSeconds = Math.Max(0, speech.RemainingSeconds.Value);
                }

                // A successful reply clears the last error, which is set again just below when the
                // balance has run out.
                _lastErrorCode = null;
                _lastErrorMessage = null;

                // E.g. RemainingSeconds 0 sets QUOTA_EXCEEDED and raises TranslationBlocked, yet
                // this translation's result is still returned.
                if (speech.RemainingSeconds.HasValue && speech.RemainingSeconds.Value <= 0)
                {
                    emitQuotaExhausted = true;
                    _lastErrorCode = "QUOTA_EXCEEDED";
                    _lastErrorMessage = "Your translation time balance has reached 0. Buy time on fennovex.com to continue.";
                    blockedMessage = _lastErrorMessage;
                }
            }

            RaiseStateChanged();

            if (emitQuotaExhausted)
            {
                RaiseTranslationBlocked("QUOTA_EXCEEDED", blockedMessage, true);
            }

            return speech;
        }

        /// <summary>
        /// Sent without a bearer; the one-time code and the matching verifier authorise it.
        /// Non-success throws the parsed API exception, and the connect flow handles it.
        /// </summary>
        private async Task<FennovexTokenResponse> ExchangeCodeForTokenAsync(string code, string verifier, CancellationToken cancellationToken)
        {
            var payload = new FennovexTokenRequest
            {
                Code = code,
                Verifier = verifier,
                InstallId = InstallId,
                AppVersion = AppVersion
            };

            var json = JsonSerializer.Serialize(payload, JsonOptions);
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + "/app/token");
            AddStandardHeaders(request, null);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

            using var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw ParseApiException(response.StatusCode, body);
            }

            // A JSON null body still yields null despite the operator, which the connect flow
            // checks.
            return JsonSerializer.Deserialize<FennovexTokenResponse>(body, JsonOptions)!;
        }

        /// <summary>
        /// Serves one connection at a time. Malformed lines and other paths get an error page and
        /// the wait goes on, but the first /callback request ends it whatever its content.
        /// </summary>
        private async Task<(string? Code, string? Error)> WaitForLoopbackCallbackAsync(TcpListener listener, string expectedState, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The cancellable accept lets the five-minute limit or CancelConnect end the wait
                // by throwing OperationCanceledException to the connect flow.
                using var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                using var stream = client.GetStream();

                var requestLine = await ReadHttpRequestLineAsync(stream, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(requestLine))
                {
                    continue;
                }

                var parts = requestLine.Split(' ');
                if (parts.Length < 2)
                {
                    await WriteLoopbackHtmlAsync(stream, false, "Invalid request received.").ConfigureAwait(false);
                    continue;
                }

                var rawTarget = parts[1];
                if (!rawTarget.StartsWith("/callback", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteLoopbackHtmlAsync(stream, false, "Waiting for /callback...").ConfigureAwait(false);
                    continue;
                }

                var query = ParseQueryString(rawTarget);
                query.TryGetValue("state", out var returnedState);

                // Ordinal and exact; a missing state reads as null and never equals the generated
                // value, so a callback without one fails too.
                if (!string.Equals(returnedState, expectedState, StringComparison.Ordinal))
                {
                    await WriteLoopbackHtmlAsync(stream, false, "State mismatch. Return to Gamers Translate and try again.").ConfigureAwait(false);
                    return (null, "Browser callback state mismatch.");
                }

                if (query.TryGetValue("error", out var error) && !string.IsNullOrWhiteSpace(error))
                {
                    await WriteLoopbackHtmlAsync(stream, false, $"Sign-in was not completed: {WebUtility.HtmlEncode(error)}").ConfigureAwait(false);
                    return (null, error);
                }

                if (query.TryGetValue("code", out var code) && !string.IsNullOrWhiteSpace(code))
                {
                    await WriteLoopbackHtmlAsync(stream, true, "Device connected to Gamers Translate. You can close this tab and return to the app.").ConfigureAwait(false);
                    return (code, null);
                }

                await WriteLoopbackHtmlAsync(stream, false, "Missing authorization code.").ConfigureAwait(false);
                return (null, "Browser callback did not contain an authorization code.");
            }

            return (null, "Cancelled.");
        }

        /// <summary>
        /// Reads up to 16 KB and returns the first line, e.g. "GET /callback?code=x&amp;state=y
        /// HTTP/1.1"; returns null when the peer closes first or the limit passes with no newline.
        /// </summary>
        private static async Task<string?> ReadHttpRequestLineAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[4096];
            var ms = new MemoryStream();
            try
            {
                while (ms.Length < 16384)
                {
                    var read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    ms.Write(buffer, 0, read);
                    // GetBuffer avoids a copy but may be longer than the data, so only Length
                    // bytes are decoded.
                    var snapshot = Encoding.ASCII.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    var terminator = snapshot.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (terminator >= 0 || snapshot.IndexOf('\n') >= 0)
                    {
                        // A CRLF line end is preferred, with a bare LF as the fallback.
                        var firstLineEnd = snapshot.IndexOf("\r\n", StringComparison.Ordinal);
                        if (firstLineEnd < 0)
                        {
                            firstLineEnd = snapshot.IndexOf('\n');
                        }

                        return firstLineEnd >= 0 ? snapshot.Substring(0, firstLineEnd) : snapshot;
                    }
                }
                return null;
            }
            finally
            {
                ms.Dispose();
            }
        }

        /// <summary>
        /// Sends a full HTTP/1.1 response with Content-Length and Connection: close; the caller's
        /// using blocks then close the socket, which ends the page load.
        /// </summary>
        private static async Task WriteLoopbackHtmlAsync(NetworkStream stream, bool success, string message)
        {
            var title = success ? "Connected — Gamers Translate" : "Connection Issue — Gamers Translate";
            var accentColor = success ? "#34D399" : "#F87171";
            // Doubled braces are literal CSS braces; only the title, the accent colour and the
            // encoded message are substituted.
            var html = $"<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>{title}</title>\n<style>body{{margin:0;background:#0F111A;color:#F8FAFC;font-family:Segoe UI,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;}}\n.card{{background:#171A26;border:1px solid {accentColor};border-radius:16px;padding:32px 36px;max-width:440px;text-align:center;}}\nh1{{font-size:20px;margin:0 0 10px;color:{accentColor};}}p{{font-size:14px;color:#94A3B8;line-height:1.5;margin:0;}}</style>\n</head><body><div class=\"card\"><h1>Gamers Translate by Fennovex</h1><p>{WebUtility.HtmlEncode(message)}</p></div></body></html>";

            var bodyBytes = Encoding.UTF8.GetBytes(html);
            // Content-Length counts UTF-8 bytes, not characters, since the title holds a non-ASCII
            // dash.
            var headers = "HTTP/1.1 " + (success ? "200 OK" : "400 Bad Request") + "\r\n" +
                          "Content-Type: text/html; charset=utf-8\r\n" +
                          $"Content-Length: {bodyBytes.Length}\r\n" +
                          "Connection: close\r\n\r\n";

            var headerBytes = Encoding.ASCII.GetBytes(headers);
            await stream.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Keys ignore case, later duplicates overwrite earlier ones, and pairs with no '=' or an
        /// empty key are skipped. E.g. "/callback?code=a%20b&amp;state=s" gives code "a b" and
        /// state "s"; '+' also decodes to a space.
        /// </summary>
        private static Dictionary<string, string> ParseQueryString(string rawTarget)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var idx = rawTarget.IndexOf('?');
            // No '?', or a '?' as the last character, gives an empty map.
            if (idx < 0 || idx >= rawTarget.Length - 1)
            {
                return dict;
            }

            var queryString = rawTarget.Substring(idx + 1);
            var pairs = queryString.Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                var eqIdx = pair.IndexOf('=');
                if (eqIdx > 0)
                {
                    var key = WebUtility.UrlDecode(pair.Substring(0, eqIdx));
                    var value = WebUtility.UrlDecode(pair.Substring(eqIdx + 1));
                    dict[key] = value;
                }
            }
            return dict;
        }

        private void AddStandardHeaders(HttpRequestMessage request, string? bearerToken)
        {
            // Removing first keeps exactly one version value on the request.
            request.Headers.Remove("X-App-Version");
            request.Headers.Add("X-App-Version", AppVersion);

            // A null token, as in the code exchange, leaves Authorization unset.
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
        }

        private bool IsTicketReusable(FennovexTicketResponse? ticket)
        {
            if (ticket == null || string.IsNullOrWhiteSpace(ticket.Ticket))
            {
                return false;
            }

            // The 45-second margin means a ticket expiring 60 seconds from now is reused for only
            // 15 more seconds before a new fetch.
            return DateTimeOffset.UtcNow < ticket.ExpiresAt - TimeSpan.FromSeconds(45);
        }

        private void InvalidateCachedTicket()
        {
            lock (_stateLock)
            {
                _cachedTicket = null;
            }
        }

        /// <summary>
        /// Codes are matched ignoring case. SESSION_REVOKED wipes the session; suspension, quota,
        /// update and maintenance set their state, drop the ticket and record the message.
        /// TICKET_INVALID only drops the ticket, and any other code just records the error.
        /// </summary>
        private void HandleApiException(FennovexApiException ex, bool notifyTranslationBlocked)
        {
            var code = ex.ErrorCode ?? string.Empty;
            var friendlyMessage = MapUserFriendlyMessage(ex);

            switch (code.ToUpperInvariant())
            {
                case "SESSION_REVOKED":
                    // Runs outside _stateLock because ClearLocalSession takes the lock and raises
                    // StateChanged itself.
                    ClearLocalSession("SESSION_REVOKED", friendlyMessage);
                    if (notifyTranslationBlocked)
                    {
                        RaiseTranslationBlocked("SESSION_REVOKED", friendlyMessage, true);
                    }
                    break;

                case "ACCOUNT_SUSPENDED":
                    lock (_stateLock)
                    {
                        _isSuspended = true;
                        _cachedTicket = null;
                        _lastErrorCode = code;
                        _lastErrorMessage = friendlyMessage;
                    }
                    RaiseStateChanged();
                    if (notifyTranslationBlocked)
                    {
                        RaiseTranslationBlocked(code, friendlyMessage, true);
                    }
                    break;

                case "QUOTA_EXCEEDED":
                    lock (_stateLock)
                    {
                        _cachedTicket = null;
                        if (_currentStatus != null)
                        {
                            // The balance comes from the error's remaining or balance seconds, or
                            // 0 when the body had neither.
                            _currentStatus.RemainingSeconds = ex.RemainingSeconds ?? 0;
                        }
                        _lastErrorCode = code;
                        _lastErrorMessage = friendlyMessage;
                    }
                    RaiseStateChanged();
                    if (notifyTranslationBlocked)
                    {
                        RaiseTranslationBlocked(code, friendlyMessage, true);
                    }
                    break;

                case "UPDATE_REQUIRED":
                    lock (_stateLock)
                    {
                        _isUpdateRequired = true;
                        _cachedTicket = null;
                        if (!string.IsNullOrWhiteSpace(ex.DownloadUrl))
                        {
                            _overrideDownloadUrl = ex.DownloadUrl;
                        }
                        if (!string.IsNullOrWhiteSpace(ex.MinRequiredVersion))
                        {
                            _overrideMinVersion = ex.MinRequiredVersion;
                        }
                        _lastErrorCode = code;
                        _lastErrorMessage = friendlyMessage;
                    }
                    RaiseStateChanged();
                    if (notifyTranslationBlocked)
                    {
                        RaiseTranslationBlocked(code, friendlyMessage, true);
                    }
                    break;

                case "MAINTENANCE_MODE":
                    lock (_stateLock)
                    {
                        _isMaintenanceMode = true;
                        _cachedTicket = null;
                        _lastErrorCode = code;
                        _lastErrorMessage = friendlyMessage;
                    }
                    RaiseStateChanged();
                    if (notifyTranslationBlocked)
                    {
                        RaiseTranslationBlocked(code, friendlyMessage, true);
                    }
                    break;

                case "TICKET_INVALID":
                    InvalidateCachedTicket();
                    SetError(code, friendlyMessage);
                    break;

                default:
                    SetError(code, friendlyMessage);
                    break;
            }
        }

        /// <summary>
        /// Clears the stored token first, then every piece of in-memory session state, leaving only
        /// the given error code and message.
        /// </summary>
        private void ClearLocalSession(string? code, string? message)
        {
            DpapiSecretStore.ClearDeviceToken();

            lock (_stateLock)
            {
                _deviceToken = null;
                _cachedTicket = null;
                _currentStatus = null;
                _lastTokenLicense = null;
                _isSuspended = false;
                _isUpdateRequired = false;
                _isMaintenanceMode = false;
                _overrideDownloadUrl = null;
                _overrideMinVersion = null;
                _lastNotice = null;
                _lastErrorCode = code;
                _lastErrorMessage = message;
            }

            RaiseStateChanged();
        }

        private void SetError(string? code, string? message)
        {
            lock (_stateLock)
            {
                _lastErrorCode = code;
                _lastErrorMessage = message;
            }
            RaiseStateChanged();
        }

        /// <summary>
        /// A code in the JSON body wins; otherwise the HTTP status decides, e.g. a 402 with body
        /// "{}" gives QUOTA_EXCEEDED and "Request failed with HTTP 402.". A malformed body is
        /// ignored and treated like an empty one.
        /// </summary>
        private static FennovexApiException ParseApiException(HttpStatusCode statusCode, string body)
        {
            FennovexErrorResponse? errorResponse = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    errorResponse = JsonSerializer.Deserialize<FennovexErrorResponse>(body, JsonOptions);
                }
                catch
                {
                }
            }

            var codeFromResponse = errorResponse?.Code;
            var errorCode = FirstNonEmpty(
                codeFromResponse,
                statusCode == HttpStatusCode.Unauthorized ? "SESSION_REVOKED" :
                statusCode == HttpStatusCode.PaymentRequired ? "QUOTA_EXCEEDED" :
                statusCode == HttpStatusCode.Forbidden ? "ACCOUNT_SUSPENDED" :
                statusCode == HttpStatusCode.UpgradeRequired ? "UPDATE_REQUIRED" :
                statusCode == HttpStatusCode.TooManyRequests ? "RATE_LIMITED" :
                statusCode == HttpStatusCode.ServiceUnavailable ? "SERVICE_UNAVAILABLE" :
                statusCode == HttpStatusCode.RequestEntityTooLarge ? "AUDIO_TOO_LARGE" :
                "API_ERROR");

            var msg = FirstNonEmpty(
                errorResponse?.Message,
                errorResponse?.Error,
                errorResponse?.Notice,
                $"Request failed with HTTP {(int)statusCode}.");

            return new FennovexApiException(
                statusCode,
                errorCode,
                msg,
                errorResponse?.DownloadUrl,
                errorResponse?.MinRequiredVersion,
                errorResponse?.RetryAfterSeconds,
                errorResponse?.RemainingSeconds ?? errorResponse?.BalanceSeconds);
        }

        /// <summary>
        /// Known codes get fixed texts, while maintenance and unknown codes keep the server
        /// message. E.g. RATE_LIMITED with a 20-second retry gives "Too many requests. Pausing
        /// briefly (20s).".
        /// </summary>
        private static string MapUserFriendlyMessage(FennovexApiException ex)
        {
            var code = ex.ErrorCode ?? string.Empty;
            var msg = ex.Message ?? string.Empty;

            switch (code.ToUpperInvariant())
            {
                case "SESSION_REVOKED":
                    return "This device was disconnected. Sign in with your browser to reconnect.";
                case "ACCOUNT_SUSPENDED":
                    return "Your Fennovex account is suspended. Contact Fennovex support.";
                case "QUOTA_EXCEEDED":
                    return "You're out of translation time. Click 'Buy time' to add more hours.";
                case "UPDATE_REQUIRED":
                    return "A newer version (" + FirstNonEmpty(ex.MinRequiredVersion, "latest") + ") of Gamers Translate is required.";
                case "MAINTENANCE_MODE":
                    return FirstNonEmpty(msg, "Fennovex relay is undergoing maintenance. Please try again soon.");
                case "TICKET_INVALID":
                    return "Refreshing your secure translation ticket...";
                case "RATE_LIMITED":
                    return (ex.RetryAfterSeconds ?? 0) > 0 ? $"Too many requests. Pausing briefly ({ex.RetryAfterSeconds}s)." : "Too many requests. Pausing briefly.";
                case "DEVICE_LIMIT":
                    return "Device limit reached on your account. Manage connected devices on fennovex.com.";
                case "NO_PLAN":
                    return "No active Gamers Translate plan found on this account.";
                case "CODE_INVALID":
                    return "Sign-in code expired or already used. Please click Connect again.";
                case "PRODUCT_NOT_FOUND":
                    return "Product 'gamers-translate' is not configured on the server yet.";
                case "UPSTREAM_ERROR":
                case "SERVICE_UNAVAILABLE":
                    return "Translation relay is temporarily busy. Please try again shortly.";
                default:
                    return FirstNonEmpty(msg, code, "Unexpected server error.");
            }
        }

        /// <summary>
        /// E.g. " EN-us " gives "en", while "auto", blank or "english" give empty, the last because
        /// seven letters fail the pattern.
        /// </summary>
        private static string NormalizeSourceLanguage(string? sourceLanguage)
        {
            if (string.IsNullOrWhiteSpace(sourceLanguage) || string.Equals(sourceLanguage.Trim(), "auto", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var normalized = sourceLanguage.Trim().ToLowerInvariant();
            var dash = normalized.IndexOf('-');
            if (dash > 0)
            {
                normalized = normalized.Substring(0, dash);
            }

            return SourceLanguageRegex.IsMatch(normalized) ? normalized : string.Empty;
        }

        /// <summary>
        /// Only the base is lower-cased and the region is kept as given; a dash at the start is not
        /// treated as a separator, and invalid results are rejected by the caller.
        /// </summary>
        private static string NormalizeTargetLanguage(string? targetLanguage)
        {
            if (string.IsNullOrWhiteSpace(targetLanguage))
            {
                return "en";
            }

            var normalized = targetLanguage.Trim();
            var dash = normalized.IndexOf('-');
            if (dash > 0)
            {
                var baseTag = normalized.Substring(0, dash).ToLowerInvariant();
                var region = normalized.Substring(dash + 1);
                return baseTag + "-" + region;
            }

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Keeps at most the last three lines, each trimmed and cut to 300 characters, as a JSON
        /// array string. Blank lines inside that window are dropped rather than replaced, e.g.
        /// ["a", "", " b ", "c"] gives ["b","c"]; null when nothing remains.
        /// </summary>
        private static string? SerializeContextLines(IReadOnlyList<string>? contextLines)
        {
            if (contextLines == null || contextLines.Count == 0)
            {
                return null;
            }

            const int windowSize = 3;
            const int windowChars = 300;

            var list = new List<string>(windowSize);
            for (var i = Math.Max(0, contextLines.Count - windowSize); i < contextLines.Count; i++)
            {
                var line = contextLines[i]?.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                if (line.Length > windowChars)
                {
                    line = line.Substring(0, windowChars);
                }
                list.Add(line);
            }

            return list.Count == 0 ? null : JsonSerializer.Serialize(list);
        }

        private static string CreateBase64UrlToken(int numBytes)
        {
            var bytes = RandomNumberGenerator.GetBytes(numBytes);
            return Base64UrlEncode(bytes);
        }

        private static string ComputeS256Challenge(string verifier)
        {
            // ASCII suffices because the base64url verifier holds only ASCII characters.
            var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
            return Base64UrlEncode(hash);
        }

        /// <summary>
        /// Standard Base64 made URL-safe: padding removed, '+' becomes '-' and '/' becomes '_'.
        /// </summary>
        private static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Drops control characters and angle brackets and stops at 60 kept characters; if nothing
        /// remains after trimming, "Windows PC" is used.
        /// </summary>
        private static string SanitizeDeviceName(string? machineName)
        {
            if (string.IsNullOrWhiteSpace(machineName))
            {
                return "Windows PC";
            }

            var builder = new StringBuilder(machineName.Length);
            foreach (var ch in machineName.Trim())
            {
                if (!char.IsControl(ch) && ch != '<' && ch != '>')
                {
                    builder.Append(ch);
                }
                if (builder.Length >= 60)
                {
                    break;
                }
            }

            var value = builder.ToString().Trim();
            return string.IsNullOrEmpty(value) ? "Windows PC" : value;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
        /// none qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value!.Trim();
                }
            }
            return string.Empty;
        }

        private static string AtBaseUrl(string url)
        {
            // Keeps only the path: the API base keeps "/v1", while a root address such as the
            // relay default has path "/", which trims to empty and leaves the bare override base.
            return string.IsNullOrWhiteSpace(BaseUrlOverride) ? url : BaseUrlOverride + new Uri(url).AbsolutePath.TrimEnd('/');
        }

        private static void OpenExternalUrl(string url)
        {
            // Only absolute http or https addresses are opened, through the shell's default
            // handler; anything else is ignored without an error.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return;
            }

            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }

        private void RaiseStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseTranslationBlocked(string? code, string? message, bool requiresAccountScreen)
        {
            // Every caller in this class passes true for requiresAccountScreen.
            TranslationBlocked?.Invoke(this, new FennovexTranslationStopEventArgs(code, message, requiresAccountScreen));
        }

        public void Dispose()
        {
            // A second call returns early; the first cancels the connect attempt and the polling
            // loop before disposing the locks and the client.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _connectCts?.Cancel();
            _connectCts?.Dispose();
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _ticketLock.Dispose();
            _statusLock.Dispose();
            _httpClient.Dispose();
        }
    }
}
