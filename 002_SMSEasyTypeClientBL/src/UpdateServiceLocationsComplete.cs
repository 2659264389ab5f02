/*
 * Callback reporting only whether updating the service locations succeeded.
 */
namespace SMSEasyType.Client.BL
{
    public delegate void UpdateServiceLocationsComplete(bool a_Success);
}
