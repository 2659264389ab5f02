using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Phone;
using PhoneHost;
using SMSEasyType.Client.BL;
using WebService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMSEasyType.Tests
{
    /// <summary>
    /// Each test: a new store, a new screen, and the web service replacement (one for the run) as
    /// the app reaches it, through the proxy setting
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        private static SmsService s_Service;
        private static string s_Location;

        protected PhoneTest()
        {
            lock (typeof(PhoneTest))
            {
                if (s_Service == null)
                {
                    var l_Port = FreePort();
                    s_Service = new SmsService();
                    s_Service.Start(l_Port);
                    s_Location = "http://127.0.0.1:" + l_Port + "/SmsEasyType/";
                    // the fixed root goes through the proxy setting; the locations it names, on this machine, go straight
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + l_Port, true);
                }
            }

            IsolatedStorageSettings.StorePath = Path.Combine(Path.GetTempPath(), "SMSEasyType-" + Guid.NewGuid() + ".xml");
            PhoneScreen.Out = new StringWriter();
        }

        protected static SmsService Service
        {
            get { return s_Service; }
        }

        protected static string Location
        {
            get { return s_Location; }
        }

        protected static string Screen
        {
            get
            {
                lock (PhoneScreen.Out)
                {
                    return PhoneScreen.Out.ToString();
                }
            }
        }

        public static int FreePort()
        {
            var l_Listener = new TcpListener(IPAddress.Loopback, 0);
            l_Listener.Start();
            var l_Port = ((IPEndPoint)l_Listener.LocalEndpoint).Port;
            l_Listener.Stop();
            return l_Port;
        }

        /// <summary>
        /// A key of the service stored as the app stores it after registration
        /// </summary>
        protected static Account Registered()
        {
            var l_Response = Service.Register(Guid.NewGuid() + "@example.org");
            new AppStorageData { Email = l_Response.Email, Guid = l_Response.Guid, Ticks = l_Response.Ticks, V30LinkSent = true };
            AppStorageData.ServiceLocationCandidates = new ServiceLocationCandidates { ServiceLocationSecure = Location };
            return Service.Accounts.Find(a_Account => a_Account.Guid == l_Response.Guid);
        }

        /// <summary>
        /// What a person's browser does with the form: opens it, or posts its fields
        /// </summary>
        protected static void Form(Account a_Account, string a_Post = null)
        {
            using (var l_WebClient = new WebClient())
            {
                var l_Url = Location + "SmsForm.aspx?guid=" + a_Account.Guid + "&ticks=" + a_Account.Ticks;
                l_WebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                if (a_Post == null)
                {
                    l_WebClient.DownloadString(l_Url);
                }
                else
                {
                    l_WebClient.UploadString(l_Url, a_Post);
                }
            }
        }

        /// <summary>
        /// Runs a_Action while requests through the proxy setting (the service's fixed root) fail
        /// </summary>
        protected static void WithProxyDown(Action a_Action)
        {
            var l_Proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort(), true);
            try
            {
                a_Action();
            }
            finally
            {
                WebRequest.DefaultWebProxy = l_Proxy;
            }
        }

        protected static void WaitUntil(Func<bool> a_Condition, int a_Seconds = 30)
        {
            var l_End = DateTime.UtcNow.AddSeconds(a_Seconds);
            while (!a_Condition())
            {
                Assert.True(DateTime.UtcNow < l_End, "Timed out; the screen showed:\n" + Screen);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Checks still waiting for a form end once it is open
        /// </summary>
        public void Dispose()
        {
            lock (Service.Accounts)
            {
                Service.Accounts.ForEach(a_Account => a_Account.FormOpen = true);
            }
        }
    }

    /// <summary>
    /// One start of the app through the phone stand-in's host, its UI thread on a thread of its own
    /// </summary>
    public sealed class PhoneRun : IDisposable
    {
        private readonly Phone _Phone = new Phone();
        private readonly Thread _Thread;

        public PhoneRun()
        {
            _Thread = new Thread(_Phone.Run);
            _Thread.Start();
        }

        public void Touch(string a_Line)
        {
            _Phone.Touch(a_Line);
        }

        /// <summary>
        /// Runs a_Function on the UI thread
        /// </summary>
        public T Ui<T>(Func<T> a_Function)
        {
            var l_Result = new TaskCompletionSource<T>();
            _Phone.Dispatcher.BeginInvoke(() => l_Result.SetResult(a_Function()));
            return l_Result.Task.Result;
        }

        public FrameworkElement Page
        {
            get { return Ui(() => _Phone.App == null ? null : _Phone.App.RootFrame.Content as FrameworkElement); }
        }

        /// <summary>
        /// Waits until the page of that class is shown and gives it back
        /// </summary>
        public FrameworkElement WaitForPage(string a_Class)
        {
            FrameworkElement l_Page = null;
            var l_End = DateTime.UtcNow.AddSeconds(30);
            while ((l_Page = Page) == null || l_Page.GetType().Name != a_Class)
            {
                Assert.True(DateTime.UtcNow < l_End, "No " + a_Class + "; the screen showed:\n" + PhoneScreen.Out);
                Thread.Sleep(50);
            }

            return l_Page;
        }

        /// <summary>
        /// Reads the named element of a page on the UI thread
        /// </summary>
        public TValue Read<TElement, TValue>(FrameworkElement a_Page, string a_Name, Func<TElement, TValue> a_Read)
        {
            return Ui(() => a_Read((TElement)a_Page.FindName(a_Name)));
        }

        public void Dispose()
        {
            _Phone.Touch("exit");
            _Thread.Join();
        }
    }
}
