/*
 * Holds settable properties (a text, a tick count, an array of phone numbers and four flags) and
 * has no behaviour of its own.
 */
namespace SMSEasyType.Client.BL.Dto
{
  public class SmsTextResponse
  {
    public bool ReRequest { get; set; }
    public string Text { get; set; }
    public long TimestampTicks { get; set; }
    public bool FormClosed { get; set; }
    public bool TriggerSend { get; set; }
    public string[] PhoneNumbers { get; set; }
  }
}
