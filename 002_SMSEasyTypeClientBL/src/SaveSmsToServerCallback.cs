/*
 * Callback reporting whether saving an SMS succeeded, along with its text and numbers.
 */
namespace SMSEasyType.Client.BL
{
    public delegate void SaveSmsToServerCallback(bool a_Success, string a_SmsText, string a_PhoneNumbers);
}
