/*
 * Callback and outcomes of a network and service check: no network, network error, e-mail or form
 * hint needed, expired trial, or success.
 */
using System.Windows;
using System.Windows.Controls;
using SMSEasyType.Client.BL;
using SMSEasyType.Client.BL.Dto;

namespace SMSEasyType.Client.BL
{
    public delegate void NetworkAndServiceCheckerCallback(NetworkAndServiceCheckerStatus a_NetworkAndServiceCheckerStatus);

    public enum NetworkAndServiceCheckerStatus
    {
        NoNetwork,
        NetworkError,
        SendEmailRequired,
        FormOpenHintRequired,
        TrialExpired,
        Success
    }
}
