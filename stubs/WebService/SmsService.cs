/*
 * Stand-in of the app's web service: a small working replacement on 127.0.0.1 that keeps its state in
 * memory. It registers e-mail addresses, grants access to the keys it gave out, serves the SMS form
 * that a person opens in a web browser, hands the form's text to the phone and saves sent SMS.
 * Answers are the library's Dto classes written with XmlSerializeHelperSl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SMSEasyType.Client.BL;
using SMSEasyType.Client.BL.Dto;

namespace WebService
{
    /// <summary>
    /// A registered key and the state of its SMS form
    /// </summary>
    public class Account
    {
        public string Email;
        public string Guid;
        public long Ticks;
        public bool FormOpen;
        public bool FormClosed;
        public string Text = string.Empty;
        public long TextTicks;
        public bool TriggerSend;
        public string[] PhoneNumbers = new string[0];
    }

    public class SavedSms
    {
        public string Email;
        public DateTime Time;
        public SaveSmsRequest Request;
    }

    public class SmsService
    {
        private const int c_HoldSteps = 50;
        private string _Location;

        public List<Account> Accounts { get; } = new List<Account>();

        public List<SavedSms> Saved { get; } = new List<SavedSms>();

        /// <summary>
        /// Listens on 127.0.0.1:a_Port; the service location file names this address
        /// </summary>
        public WebApplication Start(int a_Port)
        {
            _Location = "http://127.0.0.1:" + a_Port + "/SmsEasyType/";
            var l_Builder = WebApplication.CreateSlimBuilder();
            l_Builder.Logging.ClearProviders();
            var l_App = l_Builder.Build();
            l_App.Urls.Add("http://127.0.0.1:" + a_Port);
            l_App.Run(Answer);
            l_App.Start();
            return l_App;
        }

        public RegisterResponse Register(string a_Email)
        {
            lock (Accounts)
            {
                var l_Old = Accounts.FirstOrDefault(a_Account => a_Account.Email == a_Email);
                Accounts.Remove(l_Old);
                var l_Account = new Account { Email = a_Email, Guid = System.Guid.NewGuid().ToString(), Ticks = DateTime.UtcNow.Ticks };
                Accounts.Add(l_Account);
                return new RegisterResponse { Email = a_Email, Guid = l_Account.Guid, Ticks = l_Account.Ticks, WasRecreated = l_Old != null };
            }
        }

        private async Task Answer(HttpContext a_Context)
        {
            var l_Request = a_Context.Request;
            Account l_Account;
            lock (Accounts)
            {
                l_Account = Accounts.FirstOrDefault(a_Item => a_Item.Guid == l_Request.Query["guid"] && a_Item.Ticks.ToString() == l_Request.Query["ticks"]);
            }

            var l_Page = Path.GetFileName(l_Request.Path.Value);
            string l_Answer;
            if (l_Account == null && (l_Page == "SmsForm.aspx" || l_Page == "FormStatus.aspx" || l_Page == "Wp7Client.aspx"))
            {
                a_Context.Response.StatusCode = 403;
                l_Answer = "Unknown key: please register in the app.";
            }
            else
            {
                switch (l_Page)
                {
                    case "ServiceLocation3.txt":
                        l_Answer = _Location + "\n" + _Location + "\n" + _Location;
                        break;

                    case "Ping.aspx":
                        l_Answer = "OK";
                        break;

                    case "Register.aspx":
                        l_Answer = XmlSerializeHelperSl.Serialize<RegisterResponse>(Register(l_Request.Query["email"]));
                        break;

                    case "Access.aspx":
                        l_Answer = Access(l_Account);
                        break;

                    case "SmsForm.aspx":
                        a_Context.Response.ContentType = "text/html; charset=utf-8";
                        l_Answer = Form(l_Account, l_Request.HasFormContentType ? await l_Request.ReadFormAsync() : null);
                        break;

                    case "FormStatus.aspx":
                        l_Answer = await Hold(() => l_Account.FormOpen ? "<!--FormOpen-->" : null) ?? "<!--RestartFormRequest-->";
                        break;

                    case "Wp7Client.aspx":
                        var l_LastTicks = long.Parse(l_Request.Query["LastTicks"]);
                        l_Answer = await Hold(() => SmsText(l_Account, l_LastTicks)) ?? XmlSerializeHelperSl.Serialize<SmsTextResponse>(new SmsTextResponse { ReRequest = true });
                        break;

                    case "SaveSms.aspx":
                        l_Answer = SaveSms(l_Account, await new StreamReader(l_Request.Body).ReadToEndAsync());
                        break;

                    default:
                        a_Context.Response.StatusCode = 404;
                        l_Answer = "Not found";
                        break;
                }
            }

            await a_Context.Response.WriteAsync(l_Answer);
        }

        /// <summary>
        /// Holds the request a few seconds until a_Answer has one; null when it has none by then
        /// </summary>
        private async Task<string> Hold(Func<string> a_Answer)
        {
            for (var l_Step = 0; l_Step < c_HoldSteps; l_Step++)
            {
                lock (Accounts)
                {
                    var l_Answer = a_Answer();
                    if (l_Answer != null)
                    {
                        return l_Answer;
                    }
                }

                await Task.Delay(100);
            }

            return null;
        }

        /// <summary>
        /// The form's text when newer than a_LastTicks; a trigger is handed out once
        /// </summary>
        private static string SmsText(Account a_Account, long a_LastTicks)
        {
            if (a_Account.FormClosed)
            {
                return XmlSerializeHelperSl.Serialize<SmsTextResponse>(new SmsTextResponse { FormClosed = true });
            }

            if (a_Account.TextTicks <= a_LastTicks)
            {
                return null;
            }

            var l_Response = new SmsTextResponse { Text = a_Account.Text, TimestampTicks = a_Account.TextTicks, TriggerSend = a_Account.TriggerSend, PhoneNumbers = a_Account.TriggerSend ? a_Account.PhoneNumbers : null };
            a_Account.TriggerSend = false;
            return XmlSerializeHelperSl.Serialize<SmsTextResponse>(l_Response);
        }

        /// <summary>
        /// The SMS saved under the address in the last 24 hours count, a key made anew for it included.
        /// The checker accepts only an answer that starts exactly with the XML declaration and the element
        /// </summary>
        private string Access(Account a_Account)
        {
            var l_Response = new ServiceAccessResponse();
            if (a_Account != null)
            {
                l_Response.AccessGranted = true;
                lock (Accounts)
                {
                    l_Response.NumberOfSmsSent = Saved.Count(a_Sms => a_Sms.Email == a_Account.Email && a_Sms.Time > DateTime.UtcNow.AddHours(-24));
                }
            }

            var l_StringWriter = new StringWriter();
            using (var l_XmlWriter = XmlWriter.Create(l_StringWriter))
            {
                new XmlSerializer(typeof(ServiceAccessResponse)).Serialize(l_XmlWriter, l_Response);
            }

            return l_StringWriter.ToString();
        }

        private string SaveSms(Account a_Account, string a_Body)
        {
            if (a_Account == null)
            {
                return "Unknown key";
            }

            lock (Accounts)
            {
                Saved.Add(new SavedSms { Email = a_Account.Email, Time = DateTime.UtcNow, Request = XmlSerializeHelperSl.Deserialize<SaveSmsRequest>(a_Body) });
            }

            return "OK";
        }

        /// <summary>
        /// Opening the form marks it open; a post stores the text, and with "send" the trigger and the
        /// numbers; "close" marks the form closed
        /// </summary>
        private string Form(Account a_Account, IFormCollection a_Form)
        {
            var l_Action = a_Form == null ? null : (string)a_Form["action"];
            lock (Accounts)
            {
                if (l_Action == null)
                {
                    a_Account.FormOpen = true;
                    a_Account.FormClosed = false;
                }
                else if (l_Action == "close")
                {
                    a_Account.FormOpen = false;
                    a_Account.FormClosed = true;
                    return "<html><body><p>The form is closed.</p><a href=\"" + FormLink(a_Account) + "\">Open it again</a></body></html>";
                }
                else
                {
                    a_Account.Text = ((string)a_Form["text"] ?? string.Empty).Replace("\r\n", "\n");
                    a_Account.TextTicks = Math.Max(DateTime.UtcNow.Ticks, a_Account.TextTicks + 1);
                    if (l_Action == "send")
                    {
                        a_Account.PhoneNumbers = ((string)a_Form["numbers"] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        a_Account.TriggerSend = true;
                    }
                }

                return "<html><body><h1>SMS Easy Type</h1><form method=\"post\" action=\"" + FormLink(a_Account) + "\">"
                       + "<textarea name=\"text\" rows=\"8\" cols=\"40\">" + WebUtility.HtmlEncode(a_Account.Text) + "</textarea><br/>"
                       + "Phone numbers (separated by ;): <input name=\"numbers\"/><br/>"
                       + "<button name=\"action\" value=\"update\">Update text</button> <button name=\"action\" value=\"send\">Send SMS</button> "
                       + "<button name=\"action\" value=\"close\">Close form</button></form></body></html>";
            }
        }

        private string FormLink(Account a_Account)
        {
            return WebUtility.HtmlEncode(_Location + "SmsForm.aspx?guid=" + a_Account.Guid + "&ticks=" + a_Account.Ticks);
        }
    }
}
