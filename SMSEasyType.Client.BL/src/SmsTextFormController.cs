/*
 * Polls the service for the SMS text being typed elsewhere and mirrors it into the supplied UI
 * controls. Initialize starts a request carrying the timestamp of the last text seen. Each
 * response either ends polling with a status (form closed, send requested, connection error) or
 * updates the displayed text and character counter and then starts the next request with the new
 * timestamp. Status changes reach the caller through a callback posted to the Dispatcher.
 * _LastTicks survives across Initialize calls, so a restarted poll continues from the last text
 * received.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SMSEasyType.Client.BL.Dto;

namespace SMSEasyType.Client.BL
{
    public enum SmsTextFormStatus
    {
        /// <summary>
        /// ConnectionError, SmsFormClosed and both send statuses each end the polling loop;
        /// Initialize has to be called to poll again.
        /// </summary>
        SendSms, SendSmsToGivenNumber, ConnectionError, SmsFormClosed
    }

    public delegate void SmsTextFormStatusCallback(SmsTextFormStatus a_SmsTextFormStatus, string a_CurrentSms, string a_PhoneNumbers);

    /// <summary>
    /// SmsTextFormController
    /// </summary>
    public class SmsTextFormController 
    {
        private long _LastTicks;
        private bool _IgnoreResponse;
        // Wp7 Mango App SMS character counter 
        private readonly int[] _CharactersPerSms = new int[] { 160, 306, 459, 612, 765, 918, 1071, 1224, 1377, 1530};
        private readonly ProgressBar _ProgressBar;
        private readonly StackPanel _StackPanel;
        private readonly ScrollViewer _ScrollViewer;
        private readonly TextBlock _TextBlockCharacters;
        private readonly Dispatcher _Dispatcher;
        private SmsTextFormStatusCallback _SmsTextFormStatusCallback;
        private string _CurrentSms;
        private string _CurrentPhoneNumber;
        private WebClient _WebClient;

        public SmsTextFormController(ProgressBar a_ProgressBar, StackPanel a_StackPanel, ScrollViewer a_ScrollViewer, TextBlock a_TextBlockCharacters, Dispatcher a_Dispatcher)
        {
            _ProgressBar = a_ProgressBar;
            _StackPanel = a_StackPanel;
            _ScrollViewer = a_ScrollViewer;
            _TextBlockCharacters = a_TextBlockCharacters;
            _Dispatcher = a_Dispatcher;
            _ProgressBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Gets the SMS text.
        /// </summary>
        /// <value>The SMS text.</value>
        public string SmsText
        {
            get
            {
                return _CurrentSms;
            }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize(SmsTextFormStatusCallback a_SmsTextFormStatusCallback)
        {
            _SmsTextFormStatusCallback = a_SmsTextFormStatusCallback;
            _CurrentPhoneNumber = string.Empty;
            _IgnoreResponse = false;
            _ProgressBar.Visibility = Visibility.Collapsed;
            GetSmsTextRequest(_LastTicks);
        }

        /// <summary>
        /// Posting through the Dispatcher runs the caller's handler on the dispatcher's thread,
        /// whatever thread the response arrived on.
        /// </summary>
        private void StatusCallback(SmsTextFormStatus a_SmsTextFormStatus, string a_CurrentSms = null, string a_PhoneNumbers = null)
        {
            if (_SmsTextFormStatusCallback != null)
            {
                _Dispatcher.BeginInvoke(() =>
                                            {
                                                _SmsTextFormStatusCallback.Invoke(a_SmsTextFormStatus, a_CurrentSms, a_PhoneNumbers);
                                            });
            }
        }

        private void GetSmsTextRequest(long a_LastTicks)
        {
            if (!_IgnoreResponse)
            {
                // A fresh WebClient is created for each poll; storing it in _WebClient lets the
                // completion handler drop responses from any earlier client.
                _WebClient = new WebClient();
                // Sends the timestamp of the last text shown; the root has to end with "/" because
                // the page name is appended directly.
                var l_Url = ServiceLocation.Current + "Wp7Client.aspx?nocache=" + Environment.TickCount + "&LastTicks=" + a_LastTicks;

                // Own Application Authentication to prevent third part use of this webservice
                var l_AppStorageData = new AppStorageData();
                l_Url += "&guid=" + l_AppStorageData.Guid;
                l_Url += "&ticks=" + l_AppStorageData.Ticks;

                _WebClient.DownloadStringCompleted += WebClientDownloadStringCompleted;
                _WebClient.DownloadStringAsync(new Uri(l_Url), null);                
            }
        }

        private void WebClientDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs a_DownloadStringCompletedEventArgs)
        {
            // Responses from superseded clients, or arriving after polling was switched off, are
            // dropped.
            if (_IgnoreResponse || sender != _WebClient)
            {
                return;
            }

            string l_Result;
            try
            {
                // Reading Result throws when the download failed, which is how a network error is
                // detected here; polling then stops after the ConnectionError status.
                l_Result = a_DownloadStringCompletedEventArgs.Result;
            }
            catch (Exception l_Exception)
            {
                MessageBox.Show("A serious communication error occured: \"" + l_Exception.Message + "\" Please quit and restart the App again later.");
                StatusCallback(SmsTextFormStatus.ConnectionError);
                return;
            }

            var l_SmsTextResponse = XmlSerializeHelperSl.Deserialize<SmsTextResponse>(l_Result);
            if (l_SmsTextResponse.FormClosed)
            {
                StatusCallback(SmsTextFormStatus.SmsFormClosed,  _CurrentSms);
                return;
            }

            // ReRequest polls again with the unchanged timestamp and leaves the display as it is.
            if (l_SmsTextResponse.ReRequest)
            {
                GetSmsTextRequest(_LastTicks);
                return;
            }

            _CurrentSms = l_SmsTextResponse.Text;
            _LastTicks = l_SmsTextResponse.TimestampTicks;

            _StackPanel.Children.Clear();

            // Each line of the text becomes its own wrapping TextBlock, so "a\nb" shows as two
            // blocks.
            string[] l_Lines = _CurrentSms.Split('\n');
            foreach (var l_Line in l_Lines)
            {
                var l_TextBlock = new TextBlock { Text = l_Line, TextWrapping = TextWrapping.Wrap, FontSize = 30 };
                _StackPanel.Children.Add(l_TextBlock);
            }

            _Dispatcher.BeginInvoke(() =>
                                        {
                                            // An offset far beyond any content scrolls to the
                                            // bottom, keeping the newest line visible; the call is
                                            // posted to run after the current handler finishes.
                                            _ScrollViewer.ScrollToVerticalOffset(999999);
                                        });


            // Finds the first SMS size limit that fits the length: 200 characters match 306,
            // giving "200/306 (2 SMS)". A text longer than 1530 keeps the defaults and shows, for
            // example, "1600/1530 (10 SMS)".
            var l_Length = l_SmsTextResponse.Text.Length;
            var l_Sms = _CharactersPerSms.Length;
            var l_MaxChars = _CharactersPerSms[_CharactersPerSms.Length - 1];

            for (var l_Index = 0; l_Index < _CharactersPerSms.Length; l_Index++)
            {
                var l_MaxCharactersTemp = _CharactersPerSms[l_Index];
                if (l_Length <= l_MaxCharactersTemp)
                {
                    l_Sms = l_Index + 1;
                    l_MaxChars = l_MaxCharactersTemp;
                    break;
                }
            }
            
            _TextBlockCharacters.Text = l_SmsTextResponse.Text.Length + "/" + l_MaxChars + " (" + l_Sms + " SMS)";

            if (l_SmsTextResponse.TriggerSend)
            {
                // Numbers are joined with ";", so 111 and 222 become "111;222"; an empty list asks
                // the caller to send without a preset number.
                if (l_SmsTextResponse.PhoneNumbers.Length > 0)
                {
                    var l_PhoneNumbers = string.Empty;
                    foreach (var l_Item in l_SmsTextResponse.PhoneNumbers)
                    {
                        if (l_PhoneNumbers.Length > 0)
                        {
                            l_PhoneNumbers += ";";
                        }

                        l_PhoneNumbers += l_Item;
                    }

                    _CurrentPhoneNumber = l_PhoneNumbers;
                    StatusCallback(SmsTextFormStatus.SendSmsToGivenNumber, _CurrentSms, _CurrentPhoneNumber);
                }
                else
                {
                    StatusCallback(SmsTextFormStatus.SendSms, _CurrentSms);
                }
            }
            else
            {
                // No send was requested, so polling continues with the updated timestamp.
                GetSmsTextRequest(_LastTicks);
            }
        }
    }
}
