/*
 * Tests the client library's callback-based classes for locating the service, saving an SMS to the
 * server, web requests with retries, and the SMS text form controller. Each test bridges a
 * callback into a TaskCompletionSource and waits on its task with a timeout, so a callback that
 * never fires fails the test instead of hanging it. Registered, Form, Service, Screen, Location,
 * WithProxyDown and FreePort come from the PhoneTest base class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using SMSEasyType.Client.BL;
using Xunit;

namespace SMSEasyType.Tests
{
    public class LibraryTests : PhoneTest
    {
        [Fact]
        public void UpdateServiceLocationsSetsTheCurrentLocation()
        {
            var l_Done = new TaskCompletionSource<bool>();
            // The callback's success flag becomes the task result. The assertion below reads
            // Result only after Wait has returned true within 30 seconds.
            new ServiceLocation().UpdateServiceLocations(a_Success => l_Done.SetResult(a_Success));

            Assert.True(l_Done.Task.Wait(30000) && l_Done.Task.Result);
            Assert.Equal(Location, ServiceLocation.Current);
        }

        [Fact]
        public void SaveSmsToServerSavesAndHonoursTheSettings()
        {
            var l_Account = Registered();
            // With the default settings, the callback reports success and echoes the text and
            // number it was given.
            Assert.Equal((true, "Hi", "+4911"), Save("Hi", "+4911"));
            // The object is created only for its property setters, which are expected to store
            // both flags so the next save sends neither the text nor the number.
            new AppStorageData { SaveSmsOnServer = false, SaveNumberOnServer = false };
            // The callback still echoes the caller's text and number, but the checks below show
            // the server stored empty strings for this second save.
            Assert.Equal((true, "Secret", "+4922"), Save("Secret", "+4922"));

            // Records are filtered by the registered account's email so that saves made by other
            // accounts are not counted.
            var l_Saved = Service.Saved.FindAll(a_Sms => a_Sms.Email == l_Account.Email);
            Assert.Equal(new[] { "Hi", "" }, l_Saved.ConvertAll(a_Sms => a_Sms.Request.SmsText));
            Assert.Equal(new[] { "+4911", "" }, l_Saved.ConvertAll(a_Sms => a_Sms.Request.PhoneNumber));

            // Setting Guid to "unknown" makes the next save report failure in Item1.
            new AppStorageData { Guid = "unknown" };
            Assert.False(Save("Hi", "+4911").Item1);
        }

        [Fact]
        public void RobustWebRequestReportsAFailureWithItsMessageAfterItsRetries()
        {
            // Two requests run independently: one has no base address, and the other targets a
            // local port taken from FreePort.
            var l_NoLocation = new TaskCompletionSource<RobustWebRequestResult>();
            var l_Done = new TaskCompletionSource<RobustWebRequestResult>();
            WithProxyDown(() =>
                              {
                                  // no location stored, and none can be detected
                                  new RobustWebRequest().DownloadString(l_NoLocation.SetResult, "Ping.aspx");
                                  new RobustWebRequest("http://127.0.0.1:" + FreePort() + "/").DownloadString(l_Done.SetResult, "Ping.aspx");
                                  // Both tasks are awaited inside WithProxyDown, so both requests
                                  // finish under the conditions it sets up.
                                  Assert.True(l_Done.Task.Wait(60000) && l_NoLocation.Task.Wait(60000));
                              });

            Assert.False(l_Done.Task.Result.Success);
            // A duration of at least 9 seconds shows that the request kept retrying before it
            // reported failure.
            Assert.True(l_Done.Task.Result.Duration >= TimeSpan.FromSeconds(9));
            l_Done.Task.Result.ShowErrorMessage();
            // ShowErrorMessage writes to Screen, and the output must begin "MessageBox:
            // Communication Error: " followed by a message.
            Assert.Matches("MessageBox: Communication Error: .+", Screen);
            Assert.False(l_NoLocation.Task.Result.Success);
            Assert.NotNull(l_NoLocation.Task.Result.RobustWebRequestError);
        }

        [Fact]
        public void SmsTextFormControllerReportsATextSentWithNumbers()
        {
            var l_Account = Registered();
            Form(l_Account);
            // The dispatcher loop runs on a background thread, so the process is not held open if
            // an assertion fails before Stop.
            var l_Dispatcher = new Dispatcher();
            new Thread(l_Dispatcher.Run) { IsBackground = true }.Start();
            var l_Reported = new TaskCompletionSource<(SmsTextFormStatus, string, string)>();
            var l_StackPanel = new StackPanel();
            // The controller is built and initialized through BeginInvoke, so it runs on the
            // dispatcher's thread and not on the test thread.
            l_Dispatcher.BeginInvoke(() => new SmsTextFormController(new ProgressBar(), l_StackPanel, new ScrollViewer(), new TextBlock(), l_Dispatcher)
                                               .Initialize((a_Status, a_Sms, a_Numbers) => l_Reported.SetResult((a_Status, a_Sms, a_Numbers))));

            // The body is URL-encoded: %2B is '+' and %3B is ';', so the numbers arrive as
            // "+4911;+4922".
            Form(l_Account, "text=Hello&numbers=%2B4911%3B%2B4922&action=send");

            Assert.True(l_Reported.Task.Wait(30000));
            Assert.Equal((SmsTextFormStatus.SendSmsToGivenNumber, "Hello", "+4911;+4922"), l_Reported.Task.Result);
            l_Dispatcher.Stop();
        }

        /// <summary>
        /// Runs one SaveSmsAsync call and returns the success flag, text and numbers its callback
        /// reported, failing if no callback arrives within 30 seconds.
        /// </summary>
        private static (bool, string, string) Save(string a_SmsText, string a_PhoneNumbers)
        {
            var l_Done = new TaskCompletionSource<(bool, string, string)>();
            new SaveSmsToServer().SaveSmsAsync(a_SmsText, a_PhoneNumbers, (a_Success, a_Text, a_Numbers) => l_Done.SetResult((a_Success, a_Text, a_Numbers)));
            Assert.True(l_Done.Task.Wait(30000));
            return l_Done.Task.Result;
        }
    }
}
