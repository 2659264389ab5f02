/*
 * Registration page: the send button hands the text box's email and a completion callback to
 * RegistrationEmail.Send, and the callback opens the main page only when the status is Success.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using SMSEasyType.Client.BL;

namespace SMS_Easy_Type
   {
   public partial class EnterEmail : PhoneApplicationPage
      {
      RegistrationEmail _RegistrationEmail = new RegistrationEmail();

      public EnterEmail()
         {
         InitializeComponent();
         }

      private void ButtonSendEmailClick(object a_Sender, RoutedEventArgs a_E)
         {
         _RegistrationEmail.Send(RegistrationEmailComplete, TextBoxEmail.Text);
         }

      private void RegistrationEmailComplete(RegistrationEmailStatus a_RegistrationEmailStatus)
         {
         // Any other status leaves this page open with no message.
         if (a_RegistrationEmailStatus == RegistrationEmailStatus.Success)
            {
            Uri uri = new Uri("/MainPage.xaml", UriKind.Relative);
            NavigationService.Navigate(uri);
            }
         }
      }
   }
