/*
 * Stand-in of the Windows Phone 7 phone: it creates SMS_Easy_Type.App on one UI thread, opens the
 * start page that the app's manifest names and takes touches as typed lines:
 * show, tap NAME, type NAME TEXT, back, exit.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using SMS_Easy_Type;

namespace PhoneHost
{
    public class Phone
    {
        private readonly Dispatcher _Dispatcher = new Dispatcher();

        public App App { get; private set; }

        public Dispatcher Dispatcher
        {
            get { return _Dispatcher; }
        }

        /// <summary>
        /// Starts the app and runs its UI thread on the calling thread until the app ends
        /// </summary>
        public void Run()
        {
            _Dispatcher.BeginInvoke(Start);
            _Dispatcher.Run();
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// One touch, as a typed line; a box that waits takes it as its answer
        /// </summary>
        public void Touch(string a_Line)
        {
            _Dispatcher.BeginInvoke(() => Execute(a_Line));
        }

        private void Start()
        {
            App = new App();
            var l_Manifest = XElement.Load(typeof(App).Assembly.GetManifestResourceStream("WMAppManifest.xml"));
            var l_DefaultTask = l_Manifest.Descendants().First(a_Element => a_Element.Name.LocalName == "DefaultTask");
            App.RootFrame.Navigate(new Uri("/" + (string)l_DefaultTask.Attribute("NavigationPage"), UriKind.Relative));
        }

        private void Execute(string a_Line)
        {
            if (a_Line.Trim() == "exit")
            {
                _Dispatcher.Stop();
                return;
            }

            if (PhoneScreen.Answer(a_Line))
            {
                return;
            }

            var l_Words = a_Line.Trim().Split(new[] { ' ' }, 2);
            var l_Argument = l_Words.Length > 1 ? l_Words[1] : string.Empty;
            switch (l_Words[0])
            {
                case "show":
                    Show(App.RootFrame.Content, string.Empty);
                    break;

                case "tap":
                    Tap(Find(App.RootFrame.Content, l_Argument));
                    break;

                case "type":
                    var l_TypeWords = l_Argument.Split(new[] { ' ' }, 2);
                    var l_TextBox = Find(App.RootFrame.Content, l_TypeWords[0]) as TextBox;
                    if (l_TextBox == null)
                    {
                        PhoneScreen.Print("No text box " + l_TypeWords[0]);
                        break;
                    }

                    l_TextBox.Text = l_TypeWords.Length > 1 ? l_TypeWords[1] : string.Empty;
                    break;

                case "back":
                    App.RootFrame.PressBackKey();
                    break;

                default:
                    PhoneScreen.Print("Touches: show | tap NAME | type NAME TEXT | back | exit");
                    break;
            }
        }

        private static void Tap(object a_Element)
        {
            // A tap reaches a Button or CheckBox even when IsEnabled is false, unlike the phone,
            // where a disabled control takes no touch.
            if (a_Element is Button)
            {
                ((Button)a_Element).RaiseClick();
            }
            else if (a_Element is CheckBox)
            {
                var l_CheckBox = (CheckBox)a_Element;
                // A null state becomes true here, while Silverlight's toggle turns null into
                // false.
                l_CheckBox.IsChecked = l_CheckBox.IsChecked != true;
            }
            else
            {
                PhoneScreen.Print("Nothing to tap there");
            }
        }

        /// <summary>
        /// The visible element named a_Key, or whose content is a_Key
        /// </summary>
        private static object Find(object a_Element, string a_Key)
        {
            var l_Element = a_Element as FrameworkElement;
            if (l_Element == null || l_Element.Visibility == Visibility.Collapsed)
            {
                return null;
            }

            if (l_Element.Name == a_Key || (l_Element is ContentControl && a_Key.Equals(((ContentControl)l_Element).Content)))
            {
                return l_Element;
            }

            return Children(l_Element).Select(a_Child => Find(a_Child, a_Key)).FirstOrDefault(a_Found => a_Found != null);
        }

        private static IEnumerable<object> Children(FrameworkElement a_Element)
        {
            if (a_Element is Panel)
            {
                return ((Panel)a_Element).Children;
            }

            if (a_Element is ItemsControl)
            {
                return ((ItemsControl)a_Element).Items;
            }

            var l_Content = a_Element.GetType().GetProperty("Content");
            return l_Content == null ? Enumerable.Empty<object>() : new[] { l_Content.GetValue(a_Element) };
        }

        /// <summary>
        /// Prints each visible element: its type, name, text or content, state, image source and opacity
        /// </summary>
        private static void Show(object a_Element, string a_Indent)
        {
            var l_Element = a_Element as FrameworkElement;
            if (l_Element == null || l_Element.Visibility == Visibility.Collapsed)
            {
                return;
            }

            var l_Line = a_Indent + l_Element.GetType().Name + (l_Element.Name == null ? string.Empty : " " + l_Element.Name);
            foreach (var l_Property in new[] { "Title", "Header", "Text", "Content" })
            {
                var l_Value = l_Element.GetType().GetProperty(l_Property)?.GetValue(l_Element);
                if (l_Value is string)
                {
                    l_Line += " \"" + l_Value + "\"";
                }
            }

            if (l_Element is CheckBox)
            {
                l_Line += ((CheckBox)l_Element).IsChecked == true ? " [x]" : " [ ]";
            }

            if (l_Element is Control && !((Control)l_Element).IsEnabled)
            {
                l_Line += " (disabled)";
            }

            if (l_Element is Image)
            {
                var l_Source = ((Image)l_Element).Source as BitmapImage;
                l_Line += " " + (l_Source == null ? "(no image)" : l_Source.UriSource.ToString()) + " opacity " + l_Element.Opacity;
            }

            PhoneScreen.Print(l_Line);
            foreach (var l_Child in Children(l_Element))
            {
                Show(l_Child, a_Indent + "  ");
            }
        }
    }
}
