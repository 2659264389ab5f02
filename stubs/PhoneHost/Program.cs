/*
 * Stand-in of the Windows Phone 7 phone: the console program. Each line of standard input is one
 * touch; end of input or "exit" ends the app.
 */
using System;
using System.Threading;

namespace PhoneHost
{
    public static class Program
    {
        public static void Main()
        {
            var l_Phone = new Phone();
            var l_Reader = new Thread(() =>
                                          {
                                              string l_Line;
                                              while ((l_Line = Console.ReadLine()) != null)
                                              {
                                                  l_Phone.Touch(l_Line);
                                              }

                                              l_Phone.Touch("exit");
                                          }) { IsBackground = true };
            l_Reader.Start();
            l_Phone.Run();
            // the phone ends the app's process with it, checks still running included
            Environment.Exit(0);
        }
    }
}
