/*
 * Stand-in of the Windows Phone 7 platform: Microsoft.Phone.* and XNA's Game. The frame navigates
 * between the app's pages; the phone's own screens (tasks) print what they show; the store answers
 * unpaid; the device has no ANID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        public event EventHandler<CancelEventArgs> BackKeyPress;

        internal bool RaiseBackKeyPress()
        {
            var l_CancelEventArgs = new CancelEventArgs();
            if (BackKeyPress != null)
            {
                BackKeyPress(this, l_CancelEventArgs);
            }

            return l_CancelEventArgs.Cancel;
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> _BackStack = new Stack<PhoneApplicationPage>();

        /// <summary>
        /// Opens the page whose .xaml the uri names, once the current work is done; it becomes the
        /// current page and raises Loaded
        /// </summary>
        public bool Navigate(Uri a_Source)
        {
            // Returns true before the page exists, so a uri with no such page fails later on the
            // UI thread; the page gets only Loaded, not the OnNavigatedFrom and OnNavigatedTo
            // calls the real frame makes.
            Dispatcher.BeginInvoke(() =>
                                       {
                                           var l_Assembly = Application.Current.GetType().Assembly;
                                           var l_Class = (string)XamlLoader.Read(l_Assembly, a_Source).Attribute(XamlLoader.c_Xaml + "Class");
                                           var l_Page = (PhoneApplicationPage)Activator.CreateInstance(l_Assembly.GetType(l_Class, true));
                                           if (Content != null)
                                           {
                                               _BackStack.Push((PhoneApplicationPage)Content);
                                           }

                                           Show(l_Page);
                                       });
            return true;
        }

        /// <summary>
        /// The back key: BackKeyPress, then the previous page or, with none, the app ends
        /// </summary>
        public void PressBackKey()
        {
            var l_Page = Content as PhoneApplicationPage;
            if (l_Page != null && l_Page.RaiseBackKeyPress())
            {
                return;
            }

            if (_BackStack.Count == 0)
            {
                Dispatcher.Stop();
                return;
            }

            Show(_BackStack.Pop());
        }

        private void Show(PhoneApplicationPage a_Page)
        {
            Content = a_Page;
            a_Page.NavigationService = new NavigationService(this);
            a_Page.RaiseLoaded();
        }
    }

    public class Pivot : ItemsControl
    {
        public object Title { get; set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications,
        Music
    }

    public class SmsComposeTask
    {
        public string To { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            // Prints the message instead of opening the messaging app, so the app keeps running
            // rather than being deactivated as on the phone.
            PhoneScreen.Print("SMS compose: To: " + To + "\nBody: " + Body);
        }
    }

    public class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            PhoneScreen.Print("E-mail compose: To: " + To + "\nSubject: " + Subject + "\nBody: " + Body);
        }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public MarketplaceContentType ContentType { get; set; }

        public void Show()
        {
            PhoneScreen.Print("Marketplace details: " + ContentType + " " + ContentIdentifier);
        }
    }

    public class MarketplaceReviewTask
    {
        public void Show()
        {
            PhoneScreen.Print("Marketplace review");
        }
    }

    public class PhoneNumberResult : EventArgs
    {
        public string PhoneNumber { get; internal set; }
    }

    public class PhoneNumberChooserTask
    {
        public event EventHandler<PhoneNumberResult> Completed;

        /// <summary>
        /// The next typed line is the chosen number; an empty line cancels
        /// </summary>
        public void Show()
        {
            PhoneScreen.Print("Phone number chooser: type a number, an empty line cancels");
            Dispatcher.Current.BeginInvoke(() =>
                                               {
                                                   var l_Line = PhoneScreen.WaitForLine();
                                                   if (Completed != null)
                                                   {
                                                       // A cancel shows only as a null PhoneNumber; the
                                                       // real result also carries TaskResult, and its
                                                       // Completed comes as the app returns from the
                                                       // chooser.
                                                       Completed(this, new PhoneNumberResult { PhoneNumber = string.IsNullOrWhiteSpace(l_Line) ? null : l_Line.Trim() });
                                                   }
                                               });
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public class LicenseInformation
    {
        /// <summary>
        /// The store stand-in answers unpaid
        /// </summary>
        public bool IsTrial()
        {
            return true;
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class UserExtendedProperties
    {
        /// <summary>
        /// This device has no extended properties (no ANID)
        /// </summary>
        public static object GetValue(string a_PropertyName)
        {
            return null;
        }
    }
}

namespace Microsoft.Xna.Framework
{
    public class Game
    {
        /// <summary>
        /// Ends the app
        /// </summary>
        public void Exit()
        {
            Dispatcher.Current.Stop();
        }
    }
}
