/*
 * Plain data shapes for JSON exchanged with a remote service: a status reply, a ticket reply with
 * nested app info, an error reply, a speech result, and a token request and reply with nested
 * license, user and plan parts. Each property carries an explicit JsonPropertyName, so
 * System.Text.Json matches the camelCase keys whatever naming policy the serializer options set.
 * One event-args class instead carries a stop code, message and account-screen flag to event
 * handlers and has no JSON mapping.
 */
using System;
using System.Text.Json.Serialization;

namespace Translumo.Infrastructure.Fennovex
{
    public sealed class FennovexStatusResponse
    {
        /// <summary>
        /// A missing "ok" key leaves this false, the same as an explicit false.
        /// </summary>
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("userId")]
        public string UserId { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("accountStatus")]
        public string AccountStatus { get; set; }

        [JsonPropertyName("product")]
        public string Product { get; set; }

        [JsonPropertyName("planName")]
        public string PlanName { get; set; }

        /// <summary>
        /// Non-nullable, so an absent key reads as 0 and cannot be told apart from a real zero
        /// balance.
        /// </summary>
        [JsonPropertyName("remainingSeconds")]
        public long RemainingSeconds { get; set; }

        [JsonPropertyName("usedSeconds")]
        public long UsedSeconds { get; set; }

        /// <summary>
        /// Counted in seconds, while IdlePauseMinutes on the ticket reply is in minutes: 300 here
        /// matches 5 there.
        /// </summary>
        [JsonPropertyName("afkIdlePauseSeconds")]
        public int AfkIdlePauseSeconds { get; set; }

        [JsonPropertyName("maintenanceMode")]
        public bool MaintenanceMode { get; set; }

        [JsonPropertyName("maintenanceMessage")]
        public string MaintenanceMessage { get; set; }

        [JsonPropertyName("latestAppVersion")]
        public string LatestAppVersion { get; set; }

        [JsonPropertyName("minRequiredVersion")]
        public string MinRequiredVersion { get; set; }

        [JsonPropertyName("forceUpdate")]
        public bool ForceUpdate { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Read independently of ForceUpdate; each flag is set only from its own key.
        /// </summary>
        [JsonPropertyName("updateRequired")]
        public bool UpdateRequired { get; set; }

        [JsonPropertyName("relayUrl")]
        public string RelayUrl { get; set; }
    }

    public sealed class FennovexTicketResponse
    {
        [JsonPropertyName("ticket")]
        public string Ticket { get; set; }

        [JsonPropertyName("relayUrl")]
        public string RelayUrl { get; set; }

        /// <summary>
        /// System.Text.Json parses this from an ISO 8601 string; any other text format makes
        /// deserialization throw a JsonException.
        /// </summary>
        [JsonPropertyName("expiresAt")]
        public DateTimeOffset ExpiresAt { get; set; }

        [JsonPropertyName("maxSeconds")]
        public int MaxSeconds { get; set; }

        [JsonPropertyName("balanceSeconds")]
        public long BalanceSeconds { get; set; }

        [JsonPropertyName("notice")]
        public string Notice { get; set; }

        [JsonPropertyName("idlePauseMinutes")]
        public int IdlePauseMinutes { get; set; }

        /// <summary>
        /// Null when the ticket reply has no "app" object, so callers must check it before reading
        /// version fields.
        /// </summary>
        [JsonPropertyName("app")]
        public FennovexTicketAppInfo App { get; set; }
    }

    public sealed class FennovexTicketAppInfo
    {
        [JsonPropertyName("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonPropertyName("minVersion")]
        public string MinVersion { get; set; }

        [JsonPropertyName("forceUpdate")]
        public bool ForceUpdate { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// Get-only properties fixed at construction, so handlers receive a snapshot they cannot
    /// change.
    /// </summary>
    public sealed class FennovexTranslationStopEventArgs : EventArgs
    {
        public string Code { get; }
        public string Message { get; }
        public bool RequiresAccountScreen { get; }

        public FennovexTranslationStopEventArgs(
            string code,
            string message,
            bool requiresAccountScreen = true)
        {
            // Null code or message becomes an empty string, so handlers can compare or display
            // them without null checks.
            Code = code ?? string.Empty;
            Message = message ?? string.Empty;
            // Defaults to true when the caller passes only a code and message.
            RequiresAccountScreen = requiresAccountScreen;
        }
    }

    public sealed class FennovexErrorResponse
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; }

        [JsonPropertyName("notice")]
        public string Notice { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonPropertyName("minRequiredVersion")]
        public string MinRequiredVersion { get; set; }

        /// <summary>
        /// Nullable, unlike the status reply's counters, so a missing retry hint stays null rather
        /// than reading as 0 seconds.
        /// </summary>
        [JsonPropertyName("retryAfterSeconds")]
        public int? RetryAfterSeconds { get; set; }

        [JsonPropertyName("remainingSeconds")]
        public long? RemainingSeconds { get; set; }

        /// <summary>
        /// Kept apart from RemainingSeconds; either, both or neither may be present, each null when
        /// absent.
        /// </summary>
        [JsonPropertyName("balanceSeconds")]
        public long? BalanceSeconds { get; set; }
    }

    public sealed class FennovexSpeechResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// Separate from Ok: a reply can succeed with no speech found, in which case the text
        /// fields may be empty or null.
        /// </summary>
        [JsonPropertyName("hasSpeech")]
        public bool HasSpeech { get; set; }

        [JsonPropertyName("originalText")]
        public string OriginalText { get; set; }

        [JsonPropertyName("translatedText")]
        public string TranslatedText { get; set; }

        /// <summary>
        /// The relay's own report of whether the line was translated; null when it sends none.
        /// </summary>
        [JsonPropertyName("translated")]
        public bool? Translated { get; set; }

        /// <summary>
        /// Absent key reads as 0, unlike the nullable RemainingSeconds below.
        /// </summary>
        [JsonPropertyName("chargedSeconds")]
        public long ChargedSeconds { get; set; }

        /// <summary>
        /// Null when the relay sends no balance, so the cached balance is left as it is.
        /// </summary>
        [JsonPropertyName("remainingSeconds")]
        public long? RemainingSeconds { get; set; }
    }

    /// <summary>
    /// Serialized with these four keys; with default options a null property is still written as
    /// JSON null rather than omitted.
    /// </summary>
    public sealed class FennovexTokenRequest
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }

        [JsonPropertyName("verifier")]
        public string Verifier { get; set; }

        [JsonPropertyName("installId")]
        public string InstallId { get; set; }

        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; }
    }

    public sealed class FennovexTokenResponse
    {
        [JsonPropertyName("token")]
        public string Token { get; set; }

        /// <summary>
        /// License, and its User and Plan inside, are each null when their object is missing, so
        /// reading a plan name needs a null check at every level.
        /// </summary>
        [JsonPropertyName("license")]
        public FennovexLicenseAnswer License { get; set; }
    }

    public sealed class FennovexLicenseAnswer
    {
        [JsonPropertyName("user")]
        public FennovexLicenseUser User { get; set; }

        [JsonPropertyName("plan")]
        public FennovexLicensePlan Plan { get; set; }
    }

    public sealed class FennovexLicenseUser
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }
    }

    public sealed class FennovexLicensePlan
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
