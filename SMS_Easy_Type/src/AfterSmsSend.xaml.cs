/*
 * Post-send page whose only action, the send-another button, navigates back to the main page so
 * the checks and typing flow start over.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace SMS_Easy_Type
   {
   public partial class AfterSmsSend : PhoneApplicationPage
      {
      public AfterSmsSend()
         {
         InitializeComponent();
         }

      private void ButtonSendAnotherSMSClick(object a_Sender, RoutedEventArgs a_E)
         {
         Uri uri = new Uri("/MainPage.xaml", UriKind.Relative);
         NavigationService.Navigate(uri);
         }
      }
   }
