/*
 * Stand-in of the Windows Phone 7 platform (Silverlight for Windows Phone): the System.Windows types
 * that the app and its library call. Plain: properties hold what is set, events can be raised, no
 * drawing, no layout. The phone's screen is the console (PhoneScreen).
 */
using System.Collections;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using Microsoft.Phone;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum TextWrapping
    {
        NoWrap,
        Wrap
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyObject
    {
        private readonly Dispatcher _Dispatcher = Dispatcher.Current;

        /// <summary>
        /// The UI thread of the app that created this object
        /// </summary>
        public Dispatcher Dispatcher
        {
            get { return _Dispatcher; }
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public double Opacity { get; set; } = 1.0;
    }

    public class FrameworkElement : UIElement
    {
        private readonly Dictionary<string, object> _Names = new Dictionary<string, object>();

        public string Name { get; set; }

        public event RoutedEventHandler Loaded;

        /// <summary>
        /// Finds an element that the loaded XAML named with x:Name
        /// </summary>
        public object FindName(string a_Name)
        {
            object l_Element;
            return _Names.TryGetValue(a_Name, out l_Element) ? l_Element : null;
        }

        internal void RegisterName(string a_Name, object a_Element)
        {
            _Names[a_Name] = a_Element;
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs());
            }
        }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            // a new start reads the store anew
            IsolatedStorageSettings.Reload();
        }

        public static Application Current { get; private set; }

        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        /// <summary>
        /// Builds the elements of an embedded .xaml into a_Component
        /// </summary>
        public static void LoadComponent(object a_Component, Uri a_ResourceLocator)
        {
            XamlLoader.Load(a_Component, a_ResourceLocator);
        }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string a_MessageBoxText)
        {
            PhoneScreen.Print("MessageBox: " + a_MessageBoxText);
            return MessageBoxResult.OK;
        }

        /// <summary>
        /// With OKCancel it waits for the next typed line, "ok" or "cancel"; queued work goes on meanwhile
        /// </summary>
        public static MessageBoxResult Show(string a_MessageBoxText, string a_Caption, MessageBoxButton a_Button)
        {
            PhoneScreen.Print("MessageBox " + a_Caption + ": " + a_MessageBoxText);
            if (a_Button == MessageBoxButton.OK)
            {
                return MessageBoxResult.OK;
            }

            PhoneScreen.Print("(ok / cancel)");
            var l_Answer = PhoneScreen.WaitForLine();
            return l_Answer != null && l_Answer.Trim().ToLowerInvariant() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.Net
{
    /// <summary>
    /// Silverlight's HttpUtility, handing on to .NET's WebUtility
    /// </summary>
    public static class HttpUtility
    {
        public static string UrlEncode(string a_Value) => WebUtility.UrlEncode(a_Value);
    }
}
