/*
 * Polls the server for text typed elsewhere, shows it with a message-count readout, and hands it
 * to the phone's SMS composer when the server or the user asks to send. Each poll creates a new
 * WebClient, and its completion handler either polls again, stops on a closed form or starts the
 * send path. Sending takes recipients from the response or the number chooser, posts a
 * SaveSmsRequest, then opens the composer on the UI thread and moves to the after-send page.
 * _IgnoreResponse, set by the back key or by composing, ends the polling loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using SMS_Easy_Type.SmsEasyTypeServiceReference;
using SMSEasyType.Client.BL;
using Microsoft.Phone.Tasks;
using System.IO;
using System.Text;
using System.ComponentModel;
using SMSEasyType.Client.BL.Dto;
using Microsoft.Xna.Framework;

namespace SMS_Easy_Type
   {
   public partial class TypeSmsPage : PhoneApplicationPage
      {
      /// <summary>
      /// Entry i is used as the character limit for i+1 messages; lengths past the last entry are
      /// shown against 1530 as 10 messages.
      /// </summary>
      int[] g_CharactersPerSms = { 160, 306, 459, 612, 765, 918, 1071, 1224, 1377, 1530 };

      /// <summary>
      /// Timestamp of the last text received, sent back with each poll; Loaded does not reset it,
      /// so it starts at 0 and carries across loads of the same page instance.
      /// </summary>
      long _LastTicks;
      /// <summary>
      /// Once true, no new poll starts and any pending response is dropped; each Loaded event
      /// clears it.
      /// </summary>
      bool _IgnoreResponse;

      public TypeSmsPage()
         {
         InitializeComponent();
         }

      string _CurrentSms;
      string _CurrentPhoneNumber;
      WebClient _WebClient;

      void PhoneApplicationPageLoaded(object sender, RoutedEventArgs e)
         {
         _CurrentSms = string.Empty;
         _CurrentPhoneNumber = string.Empty;
         _IgnoreResponse = false;

         if (LicenseInfo.TrialExpired())
            {
            ButtonSendSms.IsEnabled = false;
            ButtonSendSms.Content = "Trial expired";
            }

         ProgressBar.Visibility = Visibility.Collapsed;

         GetSmsTextRequest(_LastTicks);
         }

      private void GetSmsTextRequest(long a_LastTicks)
         {
         if (!_IgnoreResponse)
            {
            _WebClient = new WebClient();
            // TickCount makes each poll URL different so a cached reply is not reused; the stored
            // guid and ticks go with every request.
            string url = ServiceLocation.Current + "Wp7Client.aspx?nocache=" + Environment.TickCount + "&LastTicks=" + a_LastTicks;
            AppStorageData appStorageData = new AppStorageData();
            url += "&guid=" + appStorageData.Guid;
            url += "&ticks=" + appStorageData.Ticks;
            _WebClient.DownloadStringCompleted += WebClientDownloadStringCompleted;
            _WebClient.DownloadStringAsync(new Uri(url));
            }
         }

      private void WebClientDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs a_DownloadStringCompletedEventArgs)
         {
         // Each poll replaces _WebClient, so a reply from an earlier client is discarded here.
         if (_IgnoreResponse || sender != _WebClient)
            {
            return;
            }
         string result;
         try
            {
            result = a_DownloadStringCompletedEventArgs.Result;
            }
         catch (Exception exc)
            {
            // A transport failure surfaces when Result is read; the user is told and the app
            // quits.
            MessageBox.Show("A communication error occured: \"" + exc.Message + "\" Please try again later. The program will quit now.");
            Game game = new Game();
            game.Exit();
            return;
            }
         SmsTextResponse smsTextResponse = XmlSerializeHelperSl.Deserialize<SmsTextResponse>(result);

         // A closed form ends polling: OK goes to the number chooser with the text held so far,
         // Cancel returns to the main page.
         if (smsTextResponse.FormClosed)
            {
            MessageBoxResult messageBoxResult = MessageBox.Show("It seems that the form was closed in the meantime. Do you want to send the current SMS anyway?", "Form Closed", MessageBoxButton.OKCancel);

            if (messageBoxResult == MessageBoxResult.OK)
               {
               ButtonSendSmsClick(null, null);
               return;
               }
            else
               {
               Uri uri = new Uri("/MainPage.xaml", UriKind.Relative);
               NavigationService.Navigate(uri);
               return;
               }
            }

         // Polls again without changing the shown text or _LastTicks.
         if (smsTextResponse.ReRequest)
            {
            GetSmsTextRequest(_LastTicks);
            return;
            }

         _CurrentSms = smsTextResponse.Text;
         _LastTicks = smsTextResponse.TimestampTicks;

         StackPanelText.Children.Clear();

         // Each line becomes its own wrapping TextBlock; an empty text still yields one empty
         // block.
         string[] lines = _CurrentSms.Split(new char[] { '\n' });
         lock (this)
            {
            foreach (string line in lines)
               {
               var textBlock = new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, FontSize = 30 };
               StackPanelText.Children.Add(textBlock);
               }
            }

         Dispatcher.BeginInvoke(() =>
            {
            // An offset far beyond the content scrolls to the bottom, where the newest text is.
            ScrollViewText.ScrollToVerticalOffset(999999);
            });

         int len = smsTextResponse.Text.Length;

         // Example: 200 characters first fits 306 at index 1, giving "200/306 (2 SMS)"; 1600
         // characters fits no entry and keeps these defaults, giving "1600/1530 (10 SMS)".
         int smsCount = g_CharactersPerSms.Length;
         int currentCharCount = g_CharactersPerSms[g_CharactersPerSms.Length - 1];
         for (int i = 0; i < g_CharactersPerSms.Length; i++)
            {
            int characterCount = g_CharactersPerSms[i];
            if (len <= characterCount)
               {
               smsCount = i + 1;
               currentCharCount = characterCount;
               break;
               }
            }

         TextBlockCharacters.Text = smsTextResponse.Text.Length.ToString() + "/" + currentCharCount + " (" + smsCount + " SMS)";

         if (smsTextResponse.TriggerSend)
            {
            // Server numbers are joined with ';', so {"a","b"} gives "a;b", and saving starts at
            // once; with no numbers the user picks one.
            if (smsTextResponse.PhoneNumbers.Length > 0)
               {
               StringBuilder phoneNumberStringBuilder = new StringBuilder();
               foreach (string phoneNumber in smsTextResponse.PhoneNumbers)
                  {
                  if (phoneNumberStringBuilder.Length > 0)
                     {
                     phoneNumberStringBuilder.Append(';');
                     }
                  phoneNumberStringBuilder.Append(phoneNumber);
                  }
               _CurrentPhoneNumber = phoneNumberStringBuilder.ToString();
               SaveSmsAsync();
               }
            else
               {
               ButtonSendSmsClick(null, null);
               }
            }
         else
            {
            // Without a send trigger the loop continues from the newest timestamp.
            GetSmsTextRequest(_LastTicks);
            }
         }

      private void ButtonSendSmsClick(object sender, RoutedEventArgs e)
         {
         PhoneNumberChooserTask task = new PhoneNumberChooserTask();
         task.Completed += PhoneNumberChooserTaskCompleted;
         task.Show();
         }

      private void PhoneNumberChooserTaskCompleted(object sender, PhoneNumberResult a_PhoneNumberResult)
         {
         // A null number, as when no contact is picked, becomes an empty string and the save and
         // compose still run.
         _CurrentPhoneNumber = a_PhoneNumberResult.PhoneNumber ?? "";
         SaveSmsAsync();
         }

      private void PhoneApplicationPageBackKeyPress(object sender, CancelEventArgs e)
         {
         // Stops the poll loop; the back navigation itself is not cancelled.
         _IgnoreResponse = true;
         }

      private void SaveSmsAsync()
         {
         // Only the request stream callback continues this chain; the progress bar stays visible
         // until ComposeSms hides it.
         string url = ServiceLocation.Current + "SaveSms.aspx?nocache=" + Environment.TickCount;
         AppStorageData appStorageData = new AppStorageData();
         url += "&guid=" + appStorageData.Guid;
         url += "&ticks=" + appStorageData.Ticks;
         HttpWebRequest httpWebRequest = HttpWebRequest.Create(new Uri(url)) as HttpWebRequest;
         if (httpWebRequest != null)
            {
            httpWebRequest.Method = "POST";
            httpWebRequest.BeginGetRequestStream(HttpWebRequestRequestCallback, httpWebRequest);
            }
         ProgressBar.Visibility = Visibility.Visible;
         }

      private static byte[] String2Utf8Bytes(string a_String)
         {
         return Encoding.UTF8.GetBytes(a_String);
         }

      private void HttpWebRequestRequestCallback(IAsyncResult a_IAsyncResult)
         {
         HttpWebRequest httpWebRequest = a_IAsyncResult.AsyncState as HttpWebRequest;
         if (httpWebRequest != null)
            {
            try
               {
               using (Stream postStream = httpWebRequest.EndGetRequestStream(a_IAsyncResult))
                  {
                  AppStorageData appStorageData = new AppStorageData();

                  SaveSmsRequest saveSmsRequest = new SaveSmsRequest { Email = appStorageData.Email, PhoneNumber = _CurrentPhoneNumber, SmsText = _CurrentSms };

                  // Only an explicit false blanks a field, so an unset (null) preference still
                  // sends the text or number.
                  if (appStorageData.SaveSmsOnServer == false)
                     {
                     saveSmsRequest.SmsText = "";
                     }
                  if (appStorageData.SaveNumberOnServer == false)
                     {
                     saveSmsRequest.PhoneNumber = "";
                     }

                  string saveSmsRequestString = XmlSerializeHelperSl.Serialize<SaveSmsRequest>(saveSmsRequest);
                  var bytes = String2Utf8Bytes(saveSmsRequestString);
                  postStream.Write(bytes, 0, bytes.Length);
                  postStream.Flush();
                  }
               // The response is handled separately, and composing does not wait for it.
               httpWebRequest.BeginGetResponse(HttpWebRequestCallback, httpWebRequest);
               }
            catch (Exception)
               {
               // the SMS is composed even when it cannot be saved
               }
            }
         // Runs whether or not the upload worked, so a failed save still opens the composer; the
         // dispatcher moves it to the UI thread.
         Dispatcher.BeginInvoke(ComposeSms);
         }

      private void ComposeSms()
         {
         // Set before the composer opens so no further poll starts or is handled.
         _IgnoreResponse = true;
         ProgressBar.Visibility = Visibility.Collapsed;

         SmsComposeTask smsComposeTask = new SmsComposeTask();
         smsComposeTask.To = _CurrentPhoneNumber;
         smsComposeTask.Body = _CurrentSms;
         smsComposeTask.Show();
         Thread.Sleep(100);

         Uri uri = new Uri("/AfterSmsSend.xaml", UriKind.Relative);
         // Navigation is retried every 500 ms until the call does not throw.
         while (true)
            {
            try
               {
               NavigationService.Navigate(uri);
               break;
               }
            catch (Exception)
               {
               Thread.Sleep(500);
               }
            }
         }

      private void HttpWebRequestCallback(IAsyncResult result)
         {
         try
            {
            var httpWebRequest = result.AsyncState as HttpWebRequest;
            var httpWebResponse = httpWebRequest.EndGetResponse(result);
            var responseStream = httpWebResponse.GetResponseStream();
            using (var streamReader = new StreamReader(responseStream))
               {
               // The reply body is read and discarded, and any failure here is swallowed.
               var message = streamReader.ReadToEnd();
               }
            }
         catch (Exception)
            {
            // the SMS is composed even when it cannot be saved
            }
         }

      private void ListBoxText_SelectionChanged(object sender, SelectionChangedEventArgs e)
         {

         }
      }
   }
