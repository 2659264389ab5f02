/*
 * Start page that checks network and service availability and routes the user by the result. On
 * each load it defaults the two server-storage preferences, creates a NetworkAndServiceChecker
 * with four status images and the dispatcher, and waits for its callback. The callback opens the
 * typing page, shows a hint, asks for an e-mail, quits or opens the store page. The check boxes
 * write the preferences that the typing page reads when it uploads a message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using SMSEasyType.Client.BL;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Phone.Shell;

namespace SMS_Easy_Type
   {
   public partial class MainPage : PhoneApplicationPage
      {
      /// <summary>
      /// Content identifier passed to both store detail tasks, the one from the trial-expired
      /// callback and the one from the buy button.
      /// </summary>
      private const string MarketplaceAppId = "00000000-0000-0000-0000-000000000000";

      NetworkAndServiceChecker _NetworkAndServiceChecker;

      public MainPage()
         {
         InitializeComponent();

         // Turning off idle detection keeps the phone from locking the screen and suspending the
         // app while the user is not touching it, which the checks and later polling need.
         PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
         }

      private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
         {
         ManageDefaults();
         _NetworkAndServiceChecker = new NetworkAndServiceChecker(ImageNetworkAvail, ImageServiceLocation, ImageServiceAccess, ImageFormOpen, Dispatcher);
         _NetworkAndServiceChecker.StartCheck(NetworkAndServiceCheckerCallback);

         // Trial state picks the label and whether the buy button shows; the hint stays hidden
         // until a FormOpenHintRequired status reveals it.
         TextBlockTrialInfo.Text = LicenseInfo.IsTrial() ? "Trial version." : "Full version.";
         ButtonBuyApp.Visibility = LicenseInfo.IsTrial() ? Visibility.Visible : Visibility.Collapsed;
         StackPanelOpenFormHint.Visibility = Visibility.Collapsed;
         TextBoxDebugInfo.Visibility = Visibility.Collapsed;
         }

      private void NetworkAndServiceCheckerCallback(NetworkAndServiceCheckerStatus a_NetworkAndServiceCheckerStatus)
         {
         switch (a_NetworkAndServiceCheckerStatus)
            {
            case NetworkAndServiceCheckerStatus.Success:
               ChecksFinished();
               break;

            case NetworkAndServiceCheckerStatus.FormOpenHintRequired:
               StackPanelOpenFormHint.Visibility = Visibility.Visible;
               break;

            case NetworkAndServiceCheckerStatus.SendEmailRequired:
               // Reuses the resend-email handler, which never reads its arguments, to open the
               // e-mail entry page.
               ButtonResendEmailClick(null, null);
               break;

            case NetworkAndServiceCheckerStatus.NoNetwork:
               // Creating an XNA Game and calling Exit ends the application.
               Game game = new Game();
               game.Exit();
               break;

            case NetworkAndServiceCheckerStatus.TrialExpired:
               MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
               marketplaceDetailTask.ContentIdentifier = MarketplaceAppId;
               marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
               marketplaceDetailTask.Show();
               break;
            }
         }

      /// <summary>
      /// A null setting was never stored, so it is set to true and both kinds of server storage
      /// start enabled. Setting IsChecked afterwards can raise the Checked or Unchecked handlers
      /// below, which write the same value back.
      /// </summary>
      private void ManageDefaults()
         {
         AppStorageData appStorageData = new AppStorageData();

         if (appStorageData.SaveSmsOnServer == null)
            {
            appStorageData.SaveSmsOnServer = true;
            }
         if (appStorageData.SaveNumberOnServer == null)
            {
            appStorageData.SaveNumberOnServer = true;
            }

         CheckBoxSaveSms.IsChecked = appStorageData.SaveSmsOnServer.Value;
         CheckBoxSaveNumber.IsChecked = appStorageData.SaveNumberOnServer.Value;
         }

      private void ChecksFinished()
         {
         // Navigation is queued on the dispatcher so it runs on the UI thread whichever thread the
         // checker reports from.
         Dispatcher.BeginInvoke(() =>
            {
            Uri uri = new Uri("/TypeSmsPage.xaml", UriKind.Relative);
            NavigationService.Navigate(uri);
            });
         }

      private void ButtonResendEmailClick(object sender, RoutedEventArgs e)
         {
         Uri uri = new Uri("/EnterEmail.xaml", UriKind.Relative);
         NavigationService.Navigate(uri);
         }

      private void CheckBoxSaveSmsChecked(object sender, RoutedEventArgs e)
         {
         AppStorageData appStorageData = new AppStorageData();
         appStorageData.SaveSmsOnServer = true;
         }

      private void CheckBoxSaveSmsUnchecked(object sender, RoutedEventArgs e)
         {
         AppStorageData appStorageData = new AppStorageData();
         appStorageData.SaveSmsOnServer = false;
         }

      private void CheckBoxSaveNumberChecked(object sender, RoutedEventArgs e)
         {
         AppStorageData appStorageData = new AppStorageData();
         appStorageData.SaveNumberOnServer = true;
         }

      private void CheckBoxSaveNumberUnchecked(object sender, RoutedEventArgs e)
         {
         AppStorageData appStorageData = new AppStorageData();
         appStorageData.SaveNumberOnServer = false;
         }

      private void ButtonBuyAppClick(object a_Sender, RoutedEventArgs a_E)
         {
         MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
         marketplaceDetailTask.ContentIdentifier = MarketplaceAppId;
         marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
         marketplaceDetailTask.Show();
         }

      private void ButtonCommentAppClick(object a_Sender, RoutedEventArgs a_E)
         {
         MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
         marketplaceReviewTask.Show();
         }
      }
   }
