/*
 * Stand-in of the Windows Phone 7 platform (Silverlight for Windows Phone): the controls, the image
 * source and the navigation service that the pages and the library call. No drawing, no layout.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
    }

    public class Page : UserControl
    {
        public Navigation.NavigationService NavigationService { get; internal set; }
    }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class StackPanel : Panel
    {
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
    }

    public class RowDefinition
    {
    }

    public class ItemsControl : Control
    {
        public List<object> Items { get; } = new List<object>();
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }

        public TextWrapping TextWrapping { get; set; }

        public double FontSize { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>
        /// A touch on the button
        /// </summary>
        public void RaiseClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class CheckBox : ContentControl
    {
        private bool? _IsChecked = false;

        public event RoutedEventHandler Checked;

        public event RoutedEventHandler Unchecked;

        /// <summary>
        /// Setting a new value raises Checked or Unchecked, as in Silverlight
        /// </summary>
        public bool? IsChecked
        {
            get { return _IsChecked; }
            set
            {
                if (_IsChecked == value)
                {
                    return;
                }

                _IsChecked = value;
                // Setting null raises Unchecked here, while Silverlight raises Indeterminate when
                // IsChecked becomes null.
                var l_Handler = value == true ? Checked : Unchecked;
                if (l_Handler != null)
                {
                    l_Handler(this, new RoutedEventArgs());
                }
            }
        }
    }

    public class ScrollViewer : ContentControl
    {
        public double VerticalOffset { get; private set; }

        public void ScrollToVerticalOffset(double a_Offset)
        {
            // The offset is kept as given, with no clamping to the scrollable range and no layout
            // pass, unlike Silverlight.
            VerticalOffset = a_Offset;
        }
    }

    public class ProgressBar : Control
    {
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri a_UriSource)
        {
            UriSource = a_UriSource;
        }

        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationService
    {
        private readonly PhoneApplicationFrame _Frame;

        internal NavigationService(PhoneApplicationFrame a_Frame)
        {
            _Frame = a_Frame;
        }

        public bool Navigate(Uri a_Source)
        {
            return _Frame.Navigate(a_Source);
        }
    }
}
