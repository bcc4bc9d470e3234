// Replacement for the parts of Google.GData.Client that the plug-ins use, which NuGet does not serve
// here: written from the plug-ins' calls alone.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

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

    public enum GDataRequestType { Insert }

    public delegate void AsyncOperationCompletedEventHandler(object sender, AsyncOperationCompletedEventArgs e);

    public delegate void AsyncOperationProgressEventHandler(object sender, AsyncOperationProgressEventArgs e);

    public class GDataRequestFactory
    {
        public GDataRequestFactory(string userAgent)
        {
            UserAgent = userAgent;
        }

        public string UserAgent { get; }

        /// <summary>Headers sent with each request, each as "Name: value".</summary>
        public List<string> CustomHeaders { get; } = new List<string>();
    }

    public class Service
    {
        /// <summary>
        /// serviceName is ignored in this stub; in Google.GData.Client it names the service for
        /// ClientLogin sign-in, which this stub does not have.
        /// </summary>
        public Service(string serviceName, string applicationName)
        {
            RequestFactory = new GDataRequestFactory(applicationName);
        }

        public GDataRequestFactory RequestFactory { get; set; }

        public event AsyncOperationCompletedEventHandler AsyncOperationCompleted;

        public event AsyncOperationProgressEventHandler AsyncOperationProgress;

        /// <summary>
        /// POSTs the stream (an insert) on a pool thread, raising progress as the body is written, then
        /// completion with the error, if any. The stream is closed once sent.
        /// </summary>
        public void StreamSendStreamAsync(Uri targetUri, Stream inputStream, GDataRequestType type, string contentType, string slugHeader, object userData)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                Exception error = null;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUri);
                    request.Method = "POST";
                    request.ContentType = contentType;
                    request.UserAgent = RequestFactory.UserAgent;
                    foreach (string header in RequestFactory.CustomHeaders)
                        request.Headers.Add(header);
                    request.Headers.Add("Slug", slugHeader);
                    using (inputStream)
                    {
                        long length = request.ContentLength = inputStream.Length, sent = 0;
                        using (Stream body = request.GetRequestStream())
                        {
                            byte[] buffer = new byte[8192];
                            for (int n; (n = inputStream.Read(buffer, 0, buffer.Length)) > 0; )
                            {
                                body.Write(buffer, 0, n);
                                sent += n;
                                AsyncOperationProgress?.Invoke(this, new AsyncOperationProgressEventArgs((int)(sent * 100 / length), userData));
                            }
                        }
                    }
                    request.GetResponse().Close();
                }
                catch (Exception ex)
                {
                    error = ex;
                    HttpWebResponse response = (ex as WebException)?.Response as HttpWebResponse;
                    if (response != null)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                            error = new AuthenticationException(ex.Message, ex);
                        else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            error = new ServiceUnavailableException(ex.Message, ex);
                        else
                            error = new GDataRequestException(ex.Message, ex);
                        response.Close();
                    }
                }
                AsyncOperationCompleted?.Invoke(this, new AsyncOperationCompletedEventArgs(error, false, userData));
            });
        }
    }
}
