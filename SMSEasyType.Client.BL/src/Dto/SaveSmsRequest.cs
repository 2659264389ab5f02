/*
 * Data object carrying an SMS text, an e-mail address and a phone number.
 */
namespace SMSEasyType.Client.BL.Dto
{
    public class SaveSmsRequest
    {
        public string SmsText;
        public string Email;
        public string PhoneNumber;

    }
}
