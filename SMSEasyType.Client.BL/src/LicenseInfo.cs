using Microsoft.Phone.Marketplace;

namespace SMSEasyType.Client.BL
{
    /// <summary>
    /// LicenseInfo
    /// </summary>
    public class LicenseInfo
    {
        private const int c_MaxSmsNumberInTrial = 5;
        private static int s_SmsSent;

        /// <summary>
        /// Determines whether this instance is trial.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is trial; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsTrial()
        {
            var l_LicenseInformation = new LicenseInformation();
            return l_LicenseInformation.IsTrial();
        }

        /// <summary>
        /// Determines whether [is trial expired].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is trial expired]; otherwise, <c>false</c>.
        /// </returns>
        public static bool TrialExpired()
        {
            return IsTrial()
                   && s_SmsSent >= c_MaxSmsNumberInTrial;
        }

        /// <summary>
        /// Gets the SMS left.
        /// </summary>
        /// <returns></returns>
        public static int GetSmsLeft()
        {
            return c_MaxSmsNumberInTrial - s_SmsSent;
        }

        /// <summary>
        /// Sets the SMS sent.
        /// </summary>
        /// <param name="a_SmsSent">The SMS sent.</param>
        public static void SetSmsSent(int a_SmsSent)
        {
            s_SmsSent = a_SmsSent;
        }

        /// <summary>
        /// Gets the SMS sent.
        /// </summary>
        /// <returns></returns>
        public static int GetSmsSent()
        {
            return s_SmsSent;
        }
    }
}
