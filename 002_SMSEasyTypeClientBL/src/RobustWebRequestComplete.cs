/*
 * Callback through which a web request hands back its result object.
 */
namespace SMSEasyType.Client.BL
{
    public delegate void RobustWebRequestComplete(RobustWebRequestResult a_RobustWebRequestInfo);
}
