/*
 * Drives a single Image as a busy and done indicator. Start shows a magnifier and begins a timer
 * that flips the image opacity between 0 and 1 every _Delay milliseconds. Success or Fail stops
 * that timer and shows a tick or a cross at full opacity. Changes after construction are posted
 * through the supplied Dispatcher, because the System.Threading.Timer callback runs on a pool
 * thread. The expected order is Start followed by one of Success, Fail or SetStatus; Reset only
 * hides the image and does not stop a running timer.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Action=System.Action;

namespace SMSEasyType.Client.BL
{
    /// <summary>
    /// Controls a blinking status image
    /// </summary>
    public class ImageBlinkController
    {
        private readonly Image _Image;
        private readonly Dispatcher _Dispatcher;
        private readonly int _Delay;
        /// <summary>
        /// Counts timer ticks; its parity sets the opacity, so successive ticks alternate between
        /// hidden and shown.
        /// </summary>
        private int _BlinkCounter;
        private string _AppPrefix;
        private Timer _TimerBlink;
        private const string c_ImageSearch = "/Images/magnifier.png";
        private const string c_ImageOk = "/Images/tick.png";
        private const string c_ImageNotOk = "/Images/cross.png";

        public ImageBlinkController(int a_Delay, Image a_Image, Dispatcher a_Dispatcher)
        {
            // Builds the prefix for resources in the application assembly from the type name of
            // the running application object. For a name like My_App.App it yields
            // "/My%20App;component", and the image paths are appended to it.
            _AppPrefix = "/" + Application.Current.ToString().Replace("_", "%20").Replace(".App", "") + ";component";
            _Delay = a_Delay;
            _Image = a_Image;
            _Dispatcher = a_Dispatcher;
            // Starts empty, so nothing shows until Start or a status call sets a source.
            a_Image.Source = null;
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            _Dispatcher.BeginInvoke(() =>
                                        {
                                            _Image.Opacity = 0.0;
                                        });
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            var l_Uri = _AppPrefix + c_ImageSearch;
            _Dispatcher.BeginInvoke(() =>
                                        {
                                            _Image.Source = new BitmapImage(new Uri(l_Uri, UriKind.Relative));
                                        });

            // Due time and period are both _Delay, so the first flip happens one delay after
            // Start; the timer is kept in _TimerBlink so StopTimer can dispose it.
            _TimerBlink = new Timer(TimerBlinkCallback, null, _Delay, _Delay);
        }

        /// <summary>
        /// Successes this instance.
        /// </summary>
        public void Success()
        {
            // Stopping first clears _TimerBlink, so blink actions already queued on the dispatcher
            // find it null and leave the final opacity of 1 alone.
            StopTimer();
            var l_Uri = _AppPrefix + c_ImageOk;
            _Dispatcher.BeginInvoke(() =>
                                        {
                                            _Image.Source = new BitmapImage(new Uri(l_Uri, UriKind.Relative));
                                        });

            _Dispatcher.BeginInvoke(() =>
                                        {
                                            _Image.Opacity = 1.0;
                                        });
        }
      
        /// <summary>
        /// Fails this instance.
        /// </summary>
        public void Fail()
        {
            StopTimer();
            var l_Uri = _AppPrefix + c_ImageNotOk;
            _Dispatcher.BeginInvoke(() =>
                                        {
                                            _Image.Source = new BitmapImage(new Uri(l_Uri, UriKind.Relative));
                                        });

            _Dispatcher.BeginInvoke(() =>
                                        {
                                            _Image.Opacity = 1.0;
                                        });
        }

        /// <summary>
        /// Sets the status.
        /// </summary>
        /// <param name="a_Success">if set to <c>true</c> [a_ success].</param>
        public void SetStatus(bool a_Success)
        {
            if (a_Success)
            {
                Success();
            }
            else
            {
                Fail();
            }
        }

        private void TimerBlinkCallback(object a_UiObject)
        {
            _Dispatcher.BeginInvoke(() =>
                                        {
                                            // a blink that comes after Success or Fail leaves the status image as it is
                                            if (_TimerBlink != null)
                                            {
                                                // With the counter at 0 the image is hidden, at 1 it
                                                // is shown, and at 2 it is hidden again.
                                                _Image.Opacity = _BlinkCounter %2;
                                            }
                                        });
            _BlinkCounter++;
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void StopTimer()
        {
            // Does nothing when no timer is running, so calling it twice, or before Start, has no
            // effect.
            if (_TimerBlink != null)
            {
                _TimerBlink.Dispose();
                _TimerBlink = null;
            }
        }
    }
}
