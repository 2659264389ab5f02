/*
 * Downloads a string from a service URL with automatic retries. When built without an explicit
 * root, it also rediscovers the service location. DownloadString resets the retry state and either
 * starts a WebClient download at once or, when no http root is known, goes straight to RetryDelay.
 * Each failed download schedules RetryDelay on a 3000 ms one-shot timer; RetryDelay can ask
 * ServiceLocation to refresh, and UpdateServiceLocationsComplete rebuilds the URI and downloads
 * again. The final outcome, success or the mapped error once retries run out, reaches the caller
 * as a RobustWebRequestResult through the RobustWebRequestComplete delegate. One instance keeps
 * one request's state in fields, so it serves one download at a time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;

namespace SMSEasyType.Client.BL
{
    /// <summary>
    /// RobustWebRequestComplete
    /// </summary>
    /// <param name="a_RobustWebRequestResult">Result DTO</param>
    public delegate void RobustWebRequestComplete(RobustWebRequestResult a_RobustWebRequestResult);

    /// <summary>
    /// Complete callback
    /// </summary>
    /// <param name="a_Success">Success</param>
    public delegate void UpdateServiceLocationsComplete(bool a_Success);

    /// <summary>
    /// RobustWebRequestResult
    /// </summary>
    public class RobustWebRequestResult
    {
        /// <summary>
        /// Raw Result String
        /// </summary>
        public string Result;

        /// <summary>
        /// Success
        /// </summary>
        public bool Success;

        /// <summary>
        /// Duration
        /// </summary>
        public TimeSpan Duration;

        /// <summary>
        /// Num retries until last http try -> Success or RobustWebRequestError is set 
        /// </summary>
        public int NumRetries;

        /// <summary>
        /// Error Object
        /// </summary>
        public RobustWebRequestError RobustWebRequestError;

        /// <summary>
        /// Shows the error message.
        /// </summary>
        public void ShowErrorMessage()
        {
            // Shows a message box only when an error object was attached; a successful result
            // shows nothing.
            if (RobustWebRequestError != null)
            {
                MessageBox.Show("Communication Error: " + RobustWebRequestError.Message);
            }
        }
    }

    /// <summary>
    /// RobustWebRequestError
    /// </summary>
    public class RobustWebRequestError
    {
        /// <summary>
        /// Status
        /// </summary>
        public WebExceptionStatus Status;

        /// <summary>
        /// Message
        /// </summary>
        public string Message;

        /// <summary>
        /// RawResponseText
        /// </summary>
        public string RawResponseText;
    }

    /// <summary>
    /// Name value pair
    /// </summary>
    public class QueryParameter
    {
        /// <summary>
        /// Name
        /// </summary>
        public string Name;

        /// <summary>
        /// Value
        /// </summary>
        public string Value;
    }

    /// <summary>
    ///  A robust webrequest. Should only be used for download for a mobile website, because it can detect the service location
    /// </summary>
    public class RobustWebRequest
    {
        /// <summary>
        /// Set only by the parameterless constructor; when it is null, retries never try to
        /// rediscover the service location.
        /// </summary>
        private readonly ServiceLocation _ServiceLocation;
        private string _RootUrl;
        private RobustWebRequestComplete _RobustWebRequestComplete;
        private WebClient _WebClient;
        /// <summary>
        /// Retries still allowed for the current DownloadString call; it starts at 3, so one
        /// request makes at most four download attempts.
        /// </summary>
        private int _NumRetriesLeft;
        /// <summary>
        /// Retries made so far, reported back in RobustWebRequestResult.NumRetries.
        /// </summary>
        private int _NumRetries;
        private DateTime _TimeStart;
        private string _UrlPart;
        private List<QueryParameter> _QueryParameterList;
        private Uri _Uri;
        /// <summary>
        /// When true, each retry refreshes the service locations and rebuilds the URI from
        /// ServiceLocation.Current. The constructor taking a root URL leaves it false, so its
        /// retries reuse the same URI unless DownloadString finds no http root.
        /// </summary>
        private bool _ServiceLocationRedetect;
        private const int c_RetryDelay = 3000;

        /// <summary>
        /// Initializes a new instance of the <see cref="RobustWebRequest"/> class.
        /// </summary>
        public RobustWebRequest()
        {
            _ServiceLocation = new ServiceLocation();
            // The current root is taken as stored, with no trailing slash added, unlike in the
            // other constructor; a null root is handled in DownloadString.
            _RootUrl = ServiceLocation.Current;
            _ServiceLocationRedetect = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RobustWebRequest"/> class.
        /// </summary>
        /// <param name="a_RootUrl">The a_ root URL.</param>
        public RobustWebRequest(string a_RootUrl)
        {
            _RootUrl = a_RootUrl.EndsWith("/") ? a_RootUrl : a_RootUrl + "/";
        }

        /// <summary>
        /// Downloads the string.
        /// </summary>
        /// <param name="a_RobustWebRequestComplete">The robust web request complete.</param>
        /// <param name="a_UrlPart">The URL part.</param>
        /// <param name="a_QueryParameterList">The query parameter list.</param>
        public void DownloadString(RobustWebRequestComplete a_RobustWebRequestComplete, string a_UrlPart, List<QueryParameter> a_QueryParameterList = null)
        {
            // Each call resets timing and retry counts, so reusing an instance starts a fresh
            // retry budget.
            _TimeStart = DateTime.Now;
            _NumRetriesLeft = 3;
            _NumRetries = 0;

            _RobustWebRequestComplete = a_RobustWebRequestComplete;
            _UrlPart = a_UrlPart;
            _QueryParameterList = a_QueryParameterList;

            // A root that is null, or does not start with http in any letter case, cannot be
            // requested. The first attempt then goes through location detection instead of a
            // download, and no retry is counted for it.
            if (_RootUrl == null || !_RootUrl.ToLower().StartsWith("http"))
            {
                // No Server Location present
                _ServiceLocationRedetect = true;
                RetryDelay(null);
            }
            else
            {
                BuildUri();

                _WebClient = new WebClient();
                // The handler is attached once per WebClient; later retries reuse this client
                // rather than creating another.
                _WebClient.DownloadStringCompleted += WebClientDownloadStringCompleted;

                _WebClient.DownloadStringAsync(_Uri, null);
            }
        }

        private void BuildUri()
        {
            var l_StringBuilder = new StringBuilder();

            l_StringBuilder.Append(_RootUrl);
            l_StringBuilder.Append(_UrlPart);

            // Anti cache
            l_StringBuilder.Append("?nc=");
            l_StringBuilder.Append(Environment.TickCount);

            // Append parameter
            if (_QueryParameterList != null)
            {
                foreach (var l_QueryParameter in _QueryParameterList)
                {
                    l_StringBuilder.Append("&");
                    l_StringBuilder.Append(l_QueryParameter.Name);
                    l_StringBuilder.Append("=");
                    l_StringBuilder.Append(HttpUtility.UrlEncode(l_QueryParameter.Value));
                }
            }

            _Uri = new Uri(l_StringBuilder.ToString());
        }

        private void WebClientDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs a_DownloadStringCompletedEventArgs)
        {
            // Duration runs from the original DownloadString call, not from this attempt, so three
            // failures followed by a success report at least 9000 ms of retry delay.
            var l_DateTime = DateTime.Now;
            var l_TimeSpan = l_DateTime - _TimeStart;

            var l_RobustWebRequestResult = new RobustWebRequestResult { Duration = l_TimeSpan };
            // A download counts as successful only when the event args exist and carry no error;
            // anything else goes to the retry branch.
            if (a_DownloadStringCompletedEventArgs != null
                && (a_DownloadStringCompletedEventArgs.Error == null))
            {
                l_RobustWebRequestResult.Result = a_DownloadStringCompletedEventArgs.Result;
                l_RobustWebRequestResult.Success = true;
                l_RobustWebRequestResult.NumRetries = _NumRetries;
            }
            else
            {
                l_RobustWebRequestResult.Success = false;
                // While retries remain, no result is reported. A one-shot timer (period
                // Timeout.Infinite) calls RetryDelay after 3000 ms, and this handler returns, to
                // run again when the retried download completes.
                if (_NumRetriesLeft > 0)
                {
                    _NumRetriesLeft--;
                    _NumRetries++;
                    _DelayTimer = new Timer(RetryDelay, null, c_RetryDelay, Timeout.Infinite);
                    return;
                }
                else
                {
                    l_RobustWebRequestResult.NumRetries = _NumRetries;
                    // Out of retries: a WebException is mapped to a status and a message, while
                    // any other exception contributes only its Message.
                    var l_WebException = a_DownloadStringCompletedEventArgs.Error as WebException;

                    if (l_WebException != null)
                    {
                        var l_RobustWebRequestError = ResolveWebExceptionStatus(l_WebException);
                        l_RobustWebRequestResult.RobustWebRequestError = l_RobustWebRequestError;
                    }
                    else
                    {
                        var l_RobustWebRequestError = new RobustWebRequestError { Message = a_DownloadStringCompletedEventArgs.Error.Message };
                        l_RobustWebRequestResult.RobustWebRequestError = l_RobustWebRequestError;
                    }
                }
            }

            // Success and final failure both end here; the retry branch returned earlier, so the
            // caller is not told about individual failed attempts.
            if (_RobustWebRequestComplete != null)
            {
                _RobustWebRequestComplete(l_RobustWebRequestResult);
            }
        }

        #region ********** Retry Delay **********

        /// <summary>
        /// Holds the latest one-shot retry timer so it stays referenced until it fires; each
        /// failure replaces it with a new one.
        /// </summary>
        private Timer _DelayTimer;

        private void RetryDelay(object a_State)
        {
            // Location discovery runs only for instances built with the parameterless constructor
            // and only while redetection is on; otherwise the code continues as if discovery had
            // succeeded.
            if (_ServiceLocation != null
                && _ServiceLocationRedetect)
            {
                _ServiceLocation.UpdateServiceLocations(UpdateServiceLocationsComplete);   
            }
            else
            {
                UpdateServiceLocationsComplete(true);
            }
        }

        private void UpdateServiceLocationsComplete(bool a_Success)
        {
            // After a successful discovery, the root is replaced by the newly chosen
            // ServiceLocation.Current and the URI is rebuilt, which also gives a new nc value.
            // After a failed one, the previous URI, if any, is tried again unchanged.
            if (a_Success && _ServiceLocationRedetect)
            {
                _RootUrl = ServiceLocation.Current;
                BuildUri();
            }

            // When no URI has been built, for example because DownloadString had no http root and
            // discovery failed, the caller gets a failed result with a fixed message, and no
            // download is attempted.
            if (_Uri == null)
            {
                // No service location detected: nothing to download from
                if (_RobustWebRequestComplete != null)
                {
                    _RobustWebRequestComplete(new RobustWebRequestResult { Duration = DateTime.Now - _TimeStart, NumRetries = _NumRetries, RobustWebRequestError = new RobustWebRequestError { Message = "Service location could not be detected." } });
                }

                return;
            }

            // Created here when the first attempt went through location detection; otherwise the
            // client created in DownloadString is reused.
            if (_WebClient == null)
            {
                _WebClient = new WebClient();
                _WebClient.DownloadStringCompleted += WebClientDownloadStringCompleted;
            }

            _WebClient.DownloadStringAsync(_Uri, null);
        }

        #endregion

        /// <summary>
        /// Resolves the web exception status.
        /// </summary>
        /// <param name="a_WebException">The a_ web exception.</param>
        /// <returns></returns>
        public RobustWebRequestError ResolveWebExceptionStatus(WebException a_WebException)
        {
            // Status is copied even when the switch below has no message for it, so the error
            // still carries the raw status; unlisted statuses leave Message null.
            var l_RobustWebRequestError = new RobustWebRequestError { Status = a_WebException.Status };

            // The response body is read only when the server reported a positive content length.
            // The buffer is sized to exactly that length and decoded as UTF-8 into
            // RawResponseText; passing false makes ReadAtLeast stop at end of stream instead of
            // throwing.
            if (a_WebException.Response != null
                && a_WebException.Response.ContentLength > 0)
            {
                var l_Buffer = new byte[a_WebException.Response.ContentLength];
                using (var l_Stream = a_WebException.Response.GetResponseStream())
                {
                    l_Stream.ReadAtLeast(l_Buffer, l_Buffer.Length, false);
                }

                var l_RawResult = Encoding.UTF8.GetString(l_Buffer, 0, l_Buffer.Length);
                l_RobustWebRequestError.RawResponseText = l_RawResult;
            }

#pragma warning disable 420
            // Each case only supplies a human-readable message, which ShowErrorMessage later
            // prefixes with "Communication Error: ".
            switch (a_WebException.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    l_RobustWebRequestError.Message = "Connect Failure - The remote service point could not be contacted at the transport level.";
                    break;

                case WebExceptionStatus.ConnectionClosed:
                    l_RobustWebRequestError.Message = "Connection Closed - The connection was prematurely closed.";
                    break;

                case WebExceptionStatus.KeepAliveFailure:
                    l_RobustWebRequestError.Message = "Keep Alive Failure - The connection for a request that specifies the Keep-alive header was closed unexpectedly.";
                    break;

                case WebExceptionStatus.MessageLengthLimitExceeded:
                    l_RobustWebRequestError.Message = "Message Length Limit Exceeded - A message was received that exceeded the specified limit when sending a request or receiving a response from the server.";
                    break;

                case WebExceptionStatus.NameResolutionFailure:
                    l_RobustWebRequestError.Message = "Name Resolution Failure - The name resolver service could not resolve the host name.";
                    break;

                case WebExceptionStatus.Pending:
                    l_RobustWebRequestError.Message = "Pending - An internal asynchronous request is pending.";
                    break;

                case WebExceptionStatus.PipelineFailure:
                    l_RobustWebRequestError.Message = "Pipeline Failure - The request was a pipelined request and the connection was closed before the response was received.";
                    break;

                case WebExceptionStatus.ProtocolError:
                    l_RobustWebRequestError.Message = "Protocol Error - The response received from the server was complete but indicated a protocol-level error. For example, an HTTP protocol error such as 401 Access Denied would use this status.";
                    break;

                case WebExceptionStatus.ProxyNameResolutionFailure:
                    l_RobustWebRequestError.Message = "Proxy Name Resolution Failure - The name resolver service could not resolve the proxy host name.";
                    break;

                case WebExceptionStatus.ReceiveFailure:
                    l_RobustWebRequestError.Message = "Receive Failure - A complete response was not received from the remote server. ";
                    break;

                case WebExceptionStatus.RequestCanceled:
                    l_RobustWebRequestError.Message = "Request Canceled - The request was canceled, the WebRequest.Abort method was called, or an unclassifiable error occurred.";
                    break;

                case WebExceptionStatus.SecureChannelFailure:
                    l_RobustWebRequestError.Message = "Secure Channel Failure - An error occurred while establishing a connection using SSL.";
                    break;

                case WebExceptionStatus.SendFailure:
                    l_RobustWebRequestError.Message = "Send Failure - A complete request could not be sent to the remote server.";
                    break;

                case WebExceptionStatus.ServerProtocolViolation:
                    l_RobustWebRequestError.Message = "Server Protocol Violation - The server response was not a valid HTTP response.";
                    break;

                case WebExceptionStatus.Timeout:
                    l_RobustWebRequestError.Message = "Timeout - No response was received during the time-out period for a request.";
                    break;

                case WebExceptionStatus.TrustFailure:
                    l_RobustWebRequestError.Message = "Trust Failure - A server certificate could not be validated.";
                    break;

                case WebExceptionStatus.UnknownError:
                    l_RobustWebRequestError.Message = "Unknown Error";
                    break;
            }
#pragma warning restore 420
            return l_RobustWebRequestError;
        }
    }
}
