/*
 * Data object saying whether the service grants access, with a message and the recent SMS count.
 */
namespace SMSEasyType.Client.BL.Dto
{
    public class ServiceAccessResponse
    {
        public bool AccessGranted = false;
        public string Message;

        /// <summary>
        /// Number of SMS sent in the last 24 hours
        /// </summary>
        public int NumberOfSmsSent = 0;
    }
}
