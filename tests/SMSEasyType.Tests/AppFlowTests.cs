/*
 * Drives the app end to end against the in-memory web service. Each test seeds the app store and
 * the service through the PhoneTest helpers, starts the app in a PhoneRun, and plays a person's
 * touches and browser posts. It then waits for pages or screen text and checks the screen log and
 * the service's Accounts and Saved lists. Every test registers a new address, so counts and
 * lookups by address in the shared service stay separate per test. Changes to service state are
 * made under a lock on Service.Accounts, the same lock the service takes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SMSEasyType.Client.BL;
using WebService;
using Xunit;

namespace SMSEasyType.Tests
{
    public class AppFlowTests : PhoneTest
    {
        [Fact]
        public void ANewPhoneRegistersItsAddressAndMailsTheFormLink()
        {
            // Leaving the using block sends "exit" and joins the app's thread, so the run has
            // finished before the stored data and the screen are checked.
            using (var l_Run = new PhoneRun())
            {
                l_Run.WaitForPage("EnterEmail");
                l_Run.Touch("type TextBoxEmail new@example.org");
                l_Run.Touch("tap ButtonSendEmail");
                l_Run.WaitForPage("MainPage");
            }

            var l_AppStorageData = new AppStorageData();
            Assert.Equal("new@example.org", l_AppStorageData.Email);
            Assert.Contains("To: new@example.org", Screen);
            // The mailed link must carry the guid and ticks as query values, because the service
            // finds a key only when both match an account.
            Assert.Contains(Location + "SmsForm.aspx?guid=" + l_AppStorageData.Guid + "&ticks=" + l_AppStorageData.Ticks, Screen);
        }

        [Fact]
        public void AKeyTheServiceRefusesIsRegisteredAgain()
        {
            Registered();
            // "refused" matches no account, so Access answers with AccessGranted left false and
            // the app falls back to the address page.
            new AppStorageData { Guid = "refused" };
            using (var l_Run = new PhoneRun())
            {
                l_Run.WaitForPage("EnterEmail");
            }

            Assert.Contains("cannot validate your access key", Screen);
        }

        [Fact]
        public void TheChecksHintAtTheFormThenOpenTypeSmsPage()
        {
            var l_Account = Registered();
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("MainPage");
                // The hint must be showing before the form is opened, so the test sees the app
                // waiting first; opening the form sets FormOpen, which FormStatus.aspx then
                // reports.
                WaitUntil(() => l_Run.Read<StackPanel, Visibility>(l_Page, "StackPanelOpenFormHint", a_Panel => a_Panel.Visibility) == Visibility.Visible);
                Form(l_Account);
                l_Run.WaitForPage("TypeSmsPage");
            }

            // A fresh address has no saved SMS, so Access reports zero sent.
            Assert.Contains("Trial mode. You have 5 SMS left.", Screen);
        }

        [Fact]
        public void ARequestThatFailsCrossesItsCheckAndEndsTheChecks()
        {
            var l_Account = Registered();
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("MainPage");
                WaitUntil(() => Screen.Contains("Trial mode."));
                // With the guid changed, the lookup by guid and ticks finds nothing, so
                // FormStatus.aspx answers 403.
                lock (Service.Accounts)
                {
                    // the service no longer knows the key: the form status is refused
                    l_Account.Guid = "withdrawn";
                }

                WaitUntil(() => Shows(l_Run, l_Page, "ImageFormOpen") == "cross.png");
            }

            // Nothing listens on the candidate's free port, and WithProxyDown points the proxy at
            // another free port. Both the fixed root and the stored location therefore fail, and
            // the access check shows a cross within 90 seconds.
            AppStorageData.ServiceLocationCandidates = new ServiceLocationCandidates { ServiceLocationSecure = "http://127.0.0.1:" + FreePort() + "/SmsEasyType/" };
            WithProxyDown(() =>
                              {
                                  using (var l_Run = new PhoneRun())
                                  {
                                      var l_Page = l_Run.WaitForPage("MainPage");
                                      WaitUntil(() => Shows(l_Run, l_Page, "ImageServiceAccess") == "cross.png", 90);
                                  }
                              });

            // A failed request must not be shown as a refused key.
            Assert.DoesNotContain("cannot validate your access key", Screen);
        }

        [Fact]
        public void TypeSmsPageFollowsTheFormAndSendsToItsNumbers()
        {
            var l_Account = Registered();
            Form(l_Account);
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("TypeSmsPage");
                // %0D%0A is CRLF, which the service turns into "\n", so "Hello\nworld" counts
                // 5+1+5 = 11 characters and shows as two lines.
                Form(l_Account, "text=Hello%0D%0Aworld&action=update");
                WaitUntil(() => l_Run.Read<TextBlock, string>(l_Page, "TextBlockCharacters", a_TextBlock => a_TextBlock.Text) == "11/160 (1 SMS)");
                Assert.Equal(new[] { "Hello", "world" }, l_Run.Read<StackPanel, string[]>(l_Page, "StackPanelText", a_Panel => a_Panel.Children.Select(a_Line => ((TextBlock)a_Line).Text).ToArray()));

                // %2B is "+" and %3B is ";", so the service splits the numbers into "+4911" and
                // "+4922" and sets the send trigger, which the app's next poll picks up.
                Form(l_Account, "text=Hello%0D%0Aworld!&numbers=%2B4911%3B%2B4922&action=send");
                l_Run.WaitForPage("AfterSmsSend");
            }

            Assert.Contains("SMS compose: To: +4911;+4922\nBody: Hello\nworld!", Screen);
            // The saved request keeps the numbers joined by ";" as one PhoneNumber.
            Assert.Equal("+4911;+4922", Saved(l_Account).Request.PhoneNumber);
        }

        [Fact]
        public void SendSmsChoosesANumberAndSendAnotherGoesToMainPage()
        {
            var l_Account = Registered();
            Form(l_Account);
            using (var l_Run = new PhoneRun())
            {
                l_Run.WaitForPage("TypeSmsPage");
                // No numbers came with the form, so tapping send opens the chooser.
                l_Run.Touch("tap ButtonSendSms");
                WaitUntil(() => Screen.Contains("Phone number chooser"));
                l_Run.Touch("+4933");
                l_Run.WaitForPage("AfterSmsSend");
                // The form is closed after the send, so returning to MainPage must show the hint
                // again without the closed-form prompt.
                Form(l_Account, "action=close");
                l_Run.Touch("tap Send another SMS");
                var l_Page = l_Run.WaitForPage("MainPage");
                WaitUntil(() => l_Run.Read<StackPanel, Visibility>(l_Page, "StackPanelOpenFormHint", a_Panel => a_Panel.Visibility) == Visibility.Visible);
            }

            Assert.Contains("SMS compose: To: +4933", Screen);
            Assert.DoesNotContain("closed in the meantime", Screen);
            Assert.Equal("+4933", Saved(l_Account).Request.PhoneNumber);
        }

        [Fact]
        public void AFormClosedWhileTypingAsksAndCancelGoesBackToMainPage()
        {
            var l_Account = Registered();
            Form(l_Account);
            using (var l_Run = new PhoneRun())
            {
                l_Run.WaitForPage("TypeSmsPage");
                // The next poll gets a FormClosed answer, which makes the app ask; cancel must
                // leave without composing an SMS.
                Form(l_Account, "action=close");
                WaitUntil(() => Screen.Contains("the form was closed in the meantime"));
                l_Run.Touch("cancel");
                l_Run.WaitForPage("MainPage");
            }

            Assert.DoesNotContain("SMS compose", Screen);
        }

        [Fact]
        public void TheBackKeyStopsThePolling()
        {
            var l_Account = Registered();
            Form(l_Account);
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("TypeSmsPage");
                l_Run.Touch("back");
                // After the back key, a new TypeSmsPage instance has to be shown, not the old one.
                WaitUntil(() => l_Run.Page != l_Page && l_Run.Page.GetType().Name == "TypeSmsPage");
                var l_NewPage = l_Run.Page;
                Form(l_Account, "text=After+back&action=update");
                // In form encoding "+" is a space, so "After back" is 10 characters.
                WaitUntil(() => l_Run.Read<TextBlock, string>(l_NewPage, "TextBlockCharacters", a_TextBlock => a_TextBlock.Text) == "10/160 (1 SMS)");
                // The old page's counter never gets a text, which shows that its polling stopped.
                Assert.Null(l_Run.Read<TextBlock, string>(l_Page, "TextBlockCharacters", a_TextBlock => a_TextBlock.Text));
            }
        }

        [Fact]
        public void TypeSmsPageLoadedAgainPollsOnce()
        {
            var l_Account = Registered();
            Form(l_Account);
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("TypeSmsPage");
                l_Run.Touch("tap ButtonSendSms");
                WaitUntil(() => Screen.Contains("Phone number chooser"));
                l_Run.Touch("+4933");
                l_Run.WaitForPage("AfterSmsSend");
                l_Run.Touch("back");
                // Back from AfterSmsSend returns to the same page instance, which is loaded again.
                WaitUntil(() => l_Run.Page == l_Page);
                Form(l_Account, "action=close");
                WaitUntil(() => Screen.Contains("the form was closed in the meantime"));
                l_Run.Touch("cancel");
                var l_MainPage = l_Run.WaitForPage("MainPage");
                WaitUntil(() => l_Run.Read<StackPanel, Visibility>(l_MainPage, "StackPanelOpenFormHint", a_Panel => a_Panel.Visibility) == Visibility.Visible);
            }

            // Exactly one prompt is allowed; a second polling loop started by the second load
            // would ask twice.
            Assert.Single(Regex.Matches(Screen, "the form was closed in the meantime"));
        }

        [Fact]
        public void FiveSmsInADayEndTheTrial()
        {
            var l_Account = Registered();
            // Five SMS saved now fall inside Access's 24-hour count for this address, so
            // NumberOfSmsSent is 5; Request stays null because only Email and Time are counted.
            for (var l_Sms = 0; l_Sms < 5; l_Sms++)
            {
                Service.Saved.Add(new SavedSms { Email = l_Account.Email, Time = DateTime.UtcNow });
            }

            Form(l_Account);
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("TypeSmsPage");
                Assert.Equal("Trial expired", l_Run.Read<Button, object>(l_Page, "ButtonSendSms", a_Button => a_Button.Content));
            }

            Assert.Contains("Trial mode expired.", Screen);
            Assert.Contains("Marketplace details: Applications", Screen);
        }

        /// <summary>
        /// The file of the status image's source
        /// </summary>
        private static string Shows(PhoneRun a_Run, FrameworkElement a_Page, string a_Image)
        {
            // Gives the file name of the image's BitmapImage source, for example "cross.png", or
            // null when no source is set.
            return a_Run.Read<Image, string>(a_Page, a_Image, a_Element => a_Element.Source == null ? null : System.IO.Path.GetFileName(((BitmapImage)a_Element.Source).UriSource.ToString()));
        }

        private static SavedSms Saved(Account a_Account)
        {
            lock (Service.Accounts)
            {
                // Single fails when the address has no saved SMS or more than one, so callers
                // check that exactly one send was saved.
                return Service.Saved.Single(a_Sms => a_Sms.Email == a_Account.Email);
            }
        }
    }
}
