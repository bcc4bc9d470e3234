// Replacement for the parts of Google.GData.Client that the plug-ins use, which NuGet does not serve
// here: written from the plug-ins' calls alone.
using System;
using System.ComponentModel;
using System.Net;

namespace Google.GData.Client
{
    public static class HttpUtility
    {
        /// <summary>Form encoding, as a POST body or a query wants it.</summary>
        public static string UrlEncode(string text)
        {
            return WebUtility.UrlEncode(text);
        }
    }

    public class AsyncOperationCompletedEventArgs : AsyncCompletedEventArgs
    {
        public AsyncOperationCompletedEventArgs(Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState) { }
    }

    public class AsyncOperationProgressEventArgs : ProgressChangedEventArgs
    {
        public AsyncOperationProgressEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState) { }
    }

    public class LoggedException : Exception
    {
        public LoggedException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class GDataRequestException : LoggedException
    {
        public GDataRequestException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class AuthenticationException : LoggedException
    {
        public AuthenticationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ServiceUnavailableException : AuthenticationException
    {
        public ServiceUnavailableException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class CaptchaRequiredException : AuthenticationException
    {
        public CaptchaRequiredException(string message, Exception innerException) : base(message, innerException) { }
    }
}
