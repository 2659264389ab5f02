/*
 * Callback reporting the SMS text form's state, such as a connection error, a send request or
 * closing, with the text and numbers.
 */
namespace SMSEasyType.Client.BL
{
    public enum SmsTextFormStatus
    {
        ConnectionError,
        SendSms,
        SendSmsToGivenNumber,
        SmsFormClosed
    }

    public delegate void SmsTextFormStatusCallback(SmsTextFormStatus a_SmsTextFormStatus, string a_Sms, string a_PhoneNumbers);
}
