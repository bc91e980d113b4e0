using System;
using System.Net;

namespace Translumo.Infrastructure.Fennovex
{
    /// <summary>
    /// A failed Fennovex call: the HTTP status, the error code that decides how the session reacts
    /// (for example QUOTA_EXCEEDED or TICKET_INVALID), and the details the server sent with it.
    /// </summary>
    public sealed class FennovexApiException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public string ErrorCode { get; }
        public string? DownloadUrl { get; }
        public string? MinRequiredVersion { get; }
        public int? RetryAfterSeconds { get; }
        public long? RemainingSeconds { get; }

        public FennovexApiException(
            HttpStatusCode statusCode,
            string errorCode,
            string message,
            string? downloadUrl = null,
            string? minRequiredVersion = null,
            int? retryAfterSeconds = null,
            long? remainingSeconds = null)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
            DownloadUrl = downloadUrl;
            MinRequiredVersion = minRequiredVersion;
            RetryAfterSeconds = retryAfterSeconds;
            RemainingSeconds = remainingSeconds;
        }
    }
}
