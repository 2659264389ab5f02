/*
 * Stand-in of the Windows Phone 7 platform: the app's one UI thread (Dispatcher) and the phone's
 * screen (PhoneScreen), which prints to the console and takes typed lines for waiting boxes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Phone;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
        private volatile bool _Stopped;

        /// <summary>
        /// Each start of the app makes a new UI thread; elements use the one current when made
        /// </summary>
        public Dispatcher()
        {
            Current = this;
        }

        public static Dispatcher Current { get; private set; }

        /// <summary>
        /// Queues an action onto the UI thread
        /// </summary>
        public void BeginInvoke(Action a_Action)
        {
            _Queue.Add(a_Action);
        }

        /// <summary>
        /// Runs the UI thread on the calling thread until the app ends. Work started here with a
        /// SynchronizationContext (WebClient) completes here, as in Silverlight.
        /// </summary>
        public void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            RunUntil(() => false);
        }

        /// <summary>
        /// Runs queued work until a_Done holds or the app ends
        /// </summary>
        public void RunUntil(Func<bool> a_Done)
        {
            while (!_Stopped && !a_Done())
            {
                Action l_Action;
                if (!_Queue.TryTake(out l_Action, 50))
                {
                    continue;
                }

                try
                {
                    l_Action();
                }
                catch (Exception l_Exception)
                {
                    PhoneScreen.Print("Unhandled exception: " + l_Exception);
                }
            }
        }

        /// <summary>
        /// Ends the app: the UI loop stops
        /// </summary>
        public void Stop()
        {
            _Stopped = true;
        }

        private class DispatcherSynchronizationContext : SynchronizationContext
        {
            private readonly Dispatcher _Dispatcher;

            public DispatcherSynchronizationContext(Dispatcher a_Dispatcher)
            {
                _Dispatcher = a_Dispatcher;
            }

            public override void Post(SendOrPostCallback a_Callback, object a_State)
            {
                _Dispatcher.BeginInvoke(() => a_Callback(a_State));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}

namespace Microsoft.Phone
{
    /// <summary>
    /// The phone's screen: what the app shows is printed; a box that waits takes the next typed line
    /// </summary>
    public static class PhoneScreen
    {
        private static string s_Line;
        private static bool s_Waiting;

        public static TextWriter Out { get; set; } = Console.Out;

        public static void Print(string a_Text)
        {
            lock (Out)
            {
                Out.WriteLine(a_Text);
                Out.Flush();
            }
        }

        /// <summary>
        /// Waits on the UI thread for the next typed line while other queued work runs; null when the app ends
        /// </summary>
        public static string WaitForLine()
        {
            s_Line = null;
            s_Waiting = true;
            Dispatcher.Current.RunUntil(() => s_Line != null);
            s_Waiting = false;
            return s_Line;
        }

        /// <summary>
        /// Hands a typed line to a waiting box; false when none waits
        /// </summary>
        public static bool Answer(string a_Line)
        {
            if (!s_Waiting || s_Line != null)
            {
                return false;
            }

            s_Line = a_Line;
            return true;
        }
    }
}
