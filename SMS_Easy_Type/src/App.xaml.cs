using System.Windows;
using Microsoft.Phone.Controls;

namespace SMS_Easy_Type
   {
   public partial class App : Application
      {
      /// <summary>
      /// The root frame of the phone application
      /// </summary>
      public PhoneApplicationFrame RootFrame { get; private set; }

      public App()
         {
         InitializeComponent();

         RootFrame = new PhoneApplicationFrame();
         }
      }
   }
