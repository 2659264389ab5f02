/*
 * Registers an e-mail address with the web service, then opens a phone e-mail dialog that holds
 * the personal form link. Send gathers the device id, assembly version, trial flag and light flag
 * into query parameters and starts an asynchronous request to Register.aspx.
 * RobustWebRequestComplete either reports Error, or deserializes the reply into a RegisterResponse
 * and hands it to SendLinkEmail. SendLinkEmail builds the link and the message body, shows the
 * dialog and reports Success through the callback that Send stored.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Tasks;
using SMSEasyType.Client.BL.Dto;
using Microsoft.Phone.Info;

namespace SMSEasyType.Client.BL
{
    public delegate void RegistrationEmailComplete(RegistrationEmailStatus a_RegistrationEmailStatus);

    public enum RegistrationEmailStatus
    {
        Error,
        Success
    }

    public class RegistrationEmail
    {
        #region private
        /// <summary>
        /// A new request object is created on every Send and replaces this one.
        /// </summary>
        RobustWebRequest _RobustWebRequest = null;
        /// <summary>
        /// Each Send overwrites this, so a request still pending from an earlier Send reports to
        /// the latest callback.
        /// </summary>
        RegistrationEmailComplete _RegistrationEmailComplete = null;
        /// <summary>
        /// Trial can only be used for "full" version
        /// </summary>
        readonly bool _IsInTrialMode = LicenseInfo.IsTrial();
        bool _IsLight = false;
        EmailComposeTask _EmailComposeTask = null;

        #endregion

        /// <summary>
        /// The light flag defaults to false, so callers that omit it register as the full version
        /// and get the full-version body.
        /// </summary>
        public void Send(RegistrationEmailComplete a_RegistrationEmailComplete, string a_Email, bool a_IsLight = false)
        {
            _RegistrationEmailComplete = a_RegistrationEmailComplete;
            _IsLight = a_IsLight;

            // e.g. ANID=A=0123456789ABCDEF0123456789ABCDEF&E=0123456789abcdef01234567FFFFFFFF&W=9
            string anid = UserExtendedProperties.GetValue("ANID") as string ?? string.Empty;

            // When an ANID is present, only the part between the leading two characters and the
            // first '&' is kept. For example, "A=XYZ&E=..." gives IndexOf('&') = 5, a count of 3,
            // and the id "XYZ".
            if (!string.IsNullOrEmpty(anid))
            {// get unique device id out of AuthenticationAndEncryptionKey
                anid = anid.Substring(2, anid.IndexOf('&') - 2);// anid.IndexOf('&') - 2 => count / length of the id after "A="
            }
            else
            {
                // When no ANID value is available, the fixed id "EMULATOR" is sent instead.
                anid = "EMULATOR";
            }

            _RobustWebRequest = new RobustWebRequest();
            // The boolean flags are sent as bool.ToString() values, that is "True" or "False".
            List<QueryParameter> queryParams = new List<QueryParameter>
            {
                new QueryParameter {Name = "email", Value = a_Email},
                new QueryParameter {Name = "version", Value = GetVersionNumber()},
                new QueryParameter {Name = "trial", Value = _IsInTrialMode.ToString()},
                new QueryParameter {Name = "A", Value = anid},
                new QueryParameter {Name = "light", Value = _IsLight.ToString()}
            };

            _RobustWebRequest.DownloadString(RobustWebRequestComplete, "Register.aspx", queryParams);
            // callback:RobustWebRequestComplete
        }

        /// <summary>
        /// Does nothing when Send was given a null callback.
        /// </summary>
        private void StatusCallback(RegistrationEmailStatus a_RegistrationEmailStatus)
        {
            if (_RegistrationEmailComplete != null)
            {
                _RegistrationEmailComplete(a_RegistrationEmailStatus);
            }
        }

        private void RobustWebRequestComplete(RobustWebRequestResult a_RobustWebRequestResult)
        {
            // On failure the result shows its own error message and Error is reported.
            // Deserialization and the e-mail dialog are skipped.
            if (!a_RobustWebRequestResult.Success)
            {
                a_RobustWebRequestResult.ShowErrorMessage();
                StatusCallback(RegistrationEmailStatus.Error);
                return;
            }

            RegisterResponse dtoRegisterResponse
                = XmlSerializeHelperSl.Deserialize<RegisterResponse>(a_RobustWebRequestResult.Result);
            SendLinkEmail(dtoRegisterResponse);
        }

        /// <summary>
        /// E.g. "1.1.0.0"
        /// </summary>
        private static string GetVersionNumber()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string[] asmParts = asm.FullName.Split(',');// e.g. SMSEasyTypeForMango, Version=1.1.0.0, Culture=neutral, PublicKeyToken=null
            return asmParts[1].Split('=')[1];
        }

        /// <summary>
        /// Opens a e-Mailing dialog, with the individual Access Link
        /// </summary>
        private void SendLinkEmail(RegisterResponse a_RegisterResponse)
        {
            // Email, Guid and Ticks all come from the server reply. Guid and Ticks become the
            // query of the SmsForm.aspx link, which is placed after ServiceLocation.Current.
            AppStorageData appStorageData = new AppStorageData()
            {
                Email = a_RegisterResponse.Email,
                Guid = a_RegisterResponse.Guid,
                Ticks = a_RegisterResponse.Ticks
            };

            //start EmailComposer
            string url = ServiceLocation.Current + "SmsForm.aspx?guid=" + appStorageData.Guid + "&ticks=" + appStorageData.Ticks;
            string emailBody = string.Empty;

            // The light body adds upgrade information after the link. The full body holds only the
            // link and the bookmark hint.
            if (_IsLight)
            {
                emailBody += "Welcome to SMS Easy Type Light!\r\n\r\n";
                emailBody += "Start 'SMS Easy Type Light' App on your Phone, open the following link and type your SMS:\r\n";
                emailBody += url;
                emailBody += "\r\nHint: Add the link to your bookmarks for quick access.\r\n\r\n";
                emailBody += "You can buy the full version of SMS Easy Type here:\r\n";
                emailBody += "http://social.zune.net/redirect?type=phoneApp&id=c35c3c7c-400d-e011-9264-00237de2db9e";
                emailBody += "\r\n\r\nFull Version of SMS Easy Type comes with the following improvements:\r\n";
                emailBody += "- Add a number of previously sent SMS as favorite\r\n";
                emailBody += "- Send SMS directly to a contact via favorite (without browsing for the same number in the adress book again and again)\r\n";
                emailBody += "- View and access saved SMS history\r\n";
                emailBody += "- Faster App start because of no advertising\r\n";


            }
            else
            {
                emailBody += "Welcome to SMS Easy Type!\r\n\r\n";
                emailBody += "Start 'SMS Easy Type' App on your Phone, open the following link and type your SMS:\r\n";
                emailBody += url + "\r\n\r\n";
                emailBody += "Hint: Add the link to your bookmarks for quick access.\r\n";
            }

            appStorageData.V20LinkSent = true;// email with version 2.0 link
            appStorageData.V30LinkSent = true;// email with version 3.0 link

            // The recipient is the address returned by the server, not the a_Email argument passed
            // to Send.
            _EmailComposeTask = new EmailComposeTask
            {
                To = appStorageData.Email,
                Subject = _IsLight ? "SMS Easy Type Light" : "SMS Easy Type",
                Body = emailBody
            };
            // Success is reported as soon as the compose dialog is opened. Whether the user
            // actually sends the message is not observed.
            _EmailComposeTask.Show();
            StatusCallback(RegistrationEmailStatus.Success);
        }
    }
}
