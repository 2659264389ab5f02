/*
 * Stand-in of the app's web service: the console program. Its argument is the port (default 8731).
 */
using System;
using Microsoft.Extensions.Hosting;

namespace WebService
{
    public static class Program
    {
        public static void Main(string[] a_Args)
        {
            var l_Port = a_Args.Length > 0 ? int.Parse(a_Args[0]) : 8731;
            var l_App = new SmsService().Start(l_Port);
            Console.WriteLine("Web service replacement on http://127.0.0.1:" + l_Port + "/SmsEasyType/ ; start the app with http_proxy=http://127.0.0.1:" + l_Port);
            l_App.WaitForShutdown();
        }
    }
}
