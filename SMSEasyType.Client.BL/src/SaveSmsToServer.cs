/*
 * Posts a sent SMS to the service as XML and reports the outcome through a
 * SaveSmsToServerCallback. SaveSmsAsync stores the text, the numbers and the callback in fields,
 * builds the URL and starts an asynchronous POST. HttpWebRequestRequestCallback writes the request
 * body and starts reading the response, and HttpWebRequestCallback reads it and calls back. The
 * request object travels between the stages as the async state, while the SMS data lives on the
 * instance. A second SaveSmsAsync on the same instance before the first completes therefore
 * replaces the data the first one reports.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using SMSEasyType.Client.BL.Dto;

namespace SMSEasyType.Client.BL
{
    /// <summary>
    /// Whenever a server response is read, the callback gets the text and numbers as they were
    /// passed in, with a_Success true only for the body "OK"; when an exception occurs, both are
    /// null.
    /// </summary>
    public delegate void SaveSmsToServerCallback(bool a_Success, string a_SmsText, string a_PhoneNumbers);

    /// <summary>
    /// Saves a sent SMS on the server
    /// </summary>
    public class SaveSmsToServer
    {
        private string _SmsText;
        private string _PhoneNumbers;
        private SaveSmsToServerCallback _SaveSmsToServerCallback;

        /// <summary>
        /// Saves the SMS asynchronously.
        /// </summary>
        /// <param name="a_SmsText">The SMS text.</param>
        /// <param name="a_PhoneNumbers">The phone numbers.</param>
        public void SaveSmsAsync(string a_SmsText, string a_PhoneNumbers, SaveSmsToServerCallback a_SaveSmsToServerCallback)
        {
            _SmsText = a_SmsText;
            _PhoneNumbers = a_PhoneNumbers;
            _SaveSmsToServerCallback = a_SaveSmsToServerCallback;

            // ServiceLocation.Current is concatenated directly with the page name, so it has to
            // end with "/"; the nocache value from Environment.TickCount makes successive URLs
            // differ.
            var l_Url = ServiceLocation.Current + "SaveSms.aspx?nocache=" + Environment.TickCount;

            // Own Application Authentication to prevent third part use of this webservice
            var l_AppStorageData = new AppStorageData();
            // Guid and Ticks come from the stored registration data; if they were never stored,
            // they append as an empty string and 0.
            l_Url += "&guid=" + l_AppStorageData.Guid;
            l_Url += "&ticks=" + l_AppStorageData.Ticks;

            var l_HttpWebRequest = WebRequest.Create(new Uri(l_Url)) as HttpWebRequest;
            if (l_HttpWebRequest != null)
            {
                l_HttpWebRequest.Method = "POST";
                l_HttpWebRequest.BeginGetRequestStream(HttpWebRequestRequestCallback, l_HttpWebRequest);
            }
        }

        private void HttpWebRequestRequestCallback(IAsyncResult a_IAsyncResult)
        {
            try
            {
                var l_HttpWebRequest = a_IAsyncResult.AsyncState as HttpWebRequest;
                if (l_HttpWebRequest != null)
                {
                    using (var l_Stream = l_HttpWebRequest.EndGetRequestStream(a_IAsyncResult))
                    {
                        var l_AppStorageData = new AppStorageData();
                        var l_SaveSmsRequest = new SaveSmsRequest { Email = l_AppStorageData.Email, PhoneNumber = _PhoneNumbers, SmsText = _SmsText };

                        // Only an explicit false blanks the field; null (never chosen) and true
                        // both send the value.
                        if (l_AppStorageData.SaveSmsOnServer == false)
                        {
                            l_SaveSmsRequest.SmsText = string.Empty;    
                        }

                        if (l_AppStorageData.SaveNumberOnServer == false)
                        {
                            l_SaveSmsRequest.PhoneNumber = string.Empty;    
                        }

                        // Serialized with the SaveSmsRequest type and written as UTF-8 bytes; the
                        // using block disposes the request stream before BeginGetResponse is
                        // called.
                        var l_Xml = XmlSerializeHelperSl.Serialize<SaveSmsRequest>(l_SaveSmsRequest);

               
                        var l_DataArray = String2Utf8Bytes(l_Xml);

                        l_Stream.Write(l_DataArray, 0, l_DataArray.Length);
                        l_Stream.Flush();
                    }

                    l_HttpWebRequest.BeginGetResponse(HttpWebRequestCallback, l_HttpWebRequest);
                }
            }
            catch (Exception)
            {
                // Any failure while writing, including a failed EndGetRequestStream, reports false
                // without data, and no response is requested.
                if (_SaveSmsToServerCallback != null)
                {
                    _SaveSmsToServerCallback.Invoke(false, null, null);
                }
            }
        }

        private void HttpWebRequestCallback(IAsyncResult a_IAsyncResult)
        {
            try
            {
                var l_HttpWebRequest = a_IAsyncResult.AsyncState as HttpWebRequest;
                if (l_HttpWebRequest != null)
                {
                    using (var l_WebResponse = l_HttpWebRequest.EndGetResponse(a_IAsyncResult))
                    {
                        using (Stream l_Stream = l_WebResponse.GetResponseStream())
                        {
                            using (var l_StreamReader = new StreamReader(l_Stream))
                            {
                                var l_TextResult = l_StreamReader.ReadToEnd();
                                if (_SaveSmsToServerCallback != null)
                                {
                                    // Success is an exact, case-sensitive match of the whole body
                                    // with "OK"; any other body reports false but still passes the
                                    // text and numbers.
                                    _SaveSmsToServerCallback.Invoke(l_TextResult == "OK", _SmsText, _PhoneNumbers);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached after an exception, or when the async state is not a request; it reports
            // false with null data.
            if (_SaveSmsToServerCallback != null)
            {
                _SaveSmsToServerCallback.Invoke(false, null, null);                
            }
        }

        /// <summary>
        /// Strings to utf8 bytes.
        /// </summary>
        /// <param name="a_String">A_ string.</param>
        /// <returns></returns>
        static private byte[] String2Utf8Bytes(string a_String)
        {
            return Encoding.UTF8.GetBytes(a_String);
        }
    }
}
