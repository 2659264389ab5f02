/*
 * Tests the app's UI layer. One test builds MainPage directly, checks its named elements and
 * confirms the save-SMS check box writes its setting to storage. The other two start the app
 * through PhoneRun. They check that the settings default to on and persist across two separate
 * runs, and that the About buttons produce the expected marketplace output on Screen.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using SMS_Easy_Type;
using SMSEasyType.Client.BL;
using Xunit;

namespace SMSEasyType.Tests
{
    public class PlatformTests : PhoneTest
    {
        [Fact]
        public void MainPageIsBuiltFromItsXamlWithItsHandlersWired()
        {
            // A Dispatcher and an App are created first, and the page is built after them.
            new Dispatcher();
            new App();
            var l_Page = new MainPage();

            Assert.IsType<Image>(l_Page.FindName("ImageNetworkAvail"));
            var l_CheckBox = (CheckBox)l_Page.FindName("CheckBoxSaveSms");
            // Each change to the check box is read back through a new AppStorageData, showing that
            // the handler writes the setting to storage.
            l_CheckBox.IsChecked = true;
            Assert.True(new AppStorageData().SaveSmsOnServer);
            l_CheckBox.IsChecked = false;
            Assert.False(new AppStorageData().SaveSmsOnServer);
        }

        [Fact]
        public void SettingsDefaultToOnAndAreKeptAcrossStarts()
        {
            Registered();
            // Each PhoneRun is disposed at the end of its using block, so the second block is a
            // fresh start of the app.
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("MainPage");
                Assert.True(l_Run.Read<CheckBox, bool?>(l_Page, "CheckBoxSaveSms", a_CheckBox => a_CheckBox.IsChecked));
                Assert.True(l_Run.Read<CheckBox, bool?>(l_Page, "CheckBoxSaveNumber", a_CheckBox => a_CheckBox.IsChecked));
                // Tapping turns only the save-SMS setting off. The second run expects it to stay
                // off while the save-number setting stays on.
                l_Run.Touch("tap CheckBoxSaveSms");
            }

            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("MainPage");
                Assert.False(l_Run.Read<CheckBox, bool?>(l_Page, "CheckBoxSaveSms", a_CheckBox => a_CheckBox.IsChecked));
                Assert.True(l_Run.Read<CheckBox, bool?>(l_Page, "CheckBoxSaveNumber", a_CheckBox => a_CheckBox.IsChecked));
            }
        }

        [Fact]
        public void AboutShowsTheTrialAndOpensTheMarketplace()
        {
            Registered();
            using (var l_Run = new PhoneRun())
            {
                var l_Page = l_Run.WaitForPage("MainPage");
                Assert.Equal("Trial version.", l_Run.Read<TextBlock, string>(l_Page, "TextBlockTrialInfo", a_TextBlock => a_TextBlock.Text));
                l_Run.Touch("tap ButtonBuyApp");
                l_Run.Touch("tap Review");
                // WaitUntil keeps checking Screen until both the details and the review entries
                // have appeared.
                WaitUntil(() => Screen.Contains("Marketplace details: Applications") && Screen.Contains("Marketplace review"));
            }
        }
    }
}
