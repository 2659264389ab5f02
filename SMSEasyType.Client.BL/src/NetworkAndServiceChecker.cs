/*
 * Runs a startup check sequence on a background thread. The steps are network availability,
 * service location, a stored email, an access check against the service, a one-time notice flag
 * and finally a form-status poll. Each step starts its own ImageBlinkController and then sets it
 * to the step's result. Results and messages reach the UI through the Dispatcher. The web requests
 * complete through callbacks that set nullable fields. The check thread sleeps in 10 ms steps
 * until that field becomes non-null, so every completion path must assign its field or the thread
 * keeps waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using SMSEasyType.Client.BL.Dto;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Reflection;
using System.Net.NetworkInformation;

namespace SMSEasyType.Client.BL
{
  public class NetworkAndServiceChecker
  {
    /// <summary>
    /// Write-only flag. It forces the "trial" parameter to true, is sent as the "light" parameter,
    /// and suppresses the trial SMS-count handling in the access completion handler.
    /// </summary>
    public bool IsLightVersion
    {
      set { _IsLightVersion = value; }
    }

    private readonly ImageBlinkController _ImageBlinkNetworkAvail;
    private readonly ImageBlinkController _ImageBlinkServiceLocation;
    private readonly ImageBlinkController _ImageBlinkServiceAccess;
    private readonly ImageBlinkController _ImageBlinkFormOpen;
    private bool _IsLightVersion;
    /// <summary>
    /// Null means the access request is still pending. CheckServiceAccess waits until
    /// RobustWebRequestServiceAccessComplete assigns true or false.
    /// </summary>
    private bool? _ServiceAccess;
    private bool? _FormOpen;
    /// <summary>
    /// Set only on transport or response-format failure, where the handler has already reported
    /// NetworkError. CheckThread then ends without a second message.
    /// </summary>
    private bool _NetworkError;
    private Thread _CheckThread;
    private bool _ThreadRunning;
    private readonly Dispatcher _Dispatcher;
    private NetworkAndServiceCheckerCallback _NetworkAndServiceCheckerCallback;

    public NetworkAndServiceChecker(Image a_ImageNetworkAvail, Image a_ImageServiceLocation, Image a_ImageServiceAccess, Image a_ImageFormOpen, Dispatcher a_Dispatcher)
    {
      _Dispatcher = a_Dispatcher;
      _ImageBlinkNetworkAvail = new ImageBlinkController(500, a_ImageNetworkAvail, a_Dispatcher);
      _ImageBlinkServiceLocation = new ImageBlinkController(500, a_ImageServiceLocation, a_Dispatcher);
      _ImageBlinkServiceAccess = new ImageBlinkController(500, a_ImageServiceAccess, a_Dispatcher);
      _ImageBlinkFormOpen = new ImageBlinkController(500, a_ImageFormOpen, a_Dispatcher);
    }

    /// <summary>
    /// Always returns true. The callback is replaced even while a check is running, so a running
    /// check reports to the newest callback. State is reset and a thread started only when none is
    /// running.
    /// </summary>
    public bool StartCheck(NetworkAndServiceCheckerCallback a_NetworkAndServiceCheckerCallback)
    {
      _NetworkAndServiceCheckerCallback = a_NetworkAndServiceCheckerCallback;
      if (!_ThreadRunning)
      {
        _ImageBlinkNetworkAvail.Reset();
        _ImageBlinkServiceLocation.Reset();
        _ImageBlinkServiceAccess.Reset();
        _ImageBlinkFormOpen.Reset();
        _FormOpen = null;
        _ServiceAccess = null;
        _NetworkError = false;
        // Without this reset, CheckServiceLocation would see the previous run's result and return
        // it without waiting for a new download.
        _ServiceLocationValid = null;
        _CheckThread = new Thread(CheckThread);
        _CheckThread.Start();
      }
      return true;
    }

    private void ShowMessage(string a_Message)
    {
          // BeginInvoke queues the box and returns at once, so the check thread does not wait for
          // the user to dismiss it.
          _Dispatcher.BeginInvoke(delegate { MessageBox.Show(a_Message); });
    }

    private void StatusCallback(NetworkAndServiceCheckerStatus a_NetworkAndServiceCheckerStatus)
    {
      // The callback runs later on the Dispatcher's thread, never on the check thread itself.
      _Dispatcher.BeginInvoke(delegate { _NetworkAndServiceCheckerCallback(a_NetworkAndServiceCheckerStatus); });
    }

    private void CheckThread()
    {
      // Every exit path below clears this flag so that a later StartCheck can launch a new run.
      _ThreadRunning = true;
      bool networkAvail = CheckNetworkAvailability();
      if (!networkAvail)
      {
        ShowMessage("There is no connection available! Please make sure that you have WLAN or a mobile connection available. Please also make sure that your phone is not in 'Flight mode'.");
        StatusCallback(NetworkAndServiceCheckerStatus.NoNetwork);
        _ThreadRunning = false;
        return;
      }
      bool serviceLocation = CheckServiceLocation();
      if (!serviceLocation)
      {
        ShowMessage("Service Location could not be retrieved. Please make sure that you have a connection to the internet and try again. If the problem persists, please contact us (EMail see 'About' Page).");
        // A failed service-location lookup is reported with the same NoNetwork status as a missing
        // connection.
        StatusCallback(NetworkAndServiceCheckerStatus.NoNetwork);
        _ThreadRunning = false;
        return;
      }

      AppStorageData appStorageData = new AppStorageData();
      // With no stored email the run stops with SendEmailRequired and shows no message.
      if (string.IsNullOrEmpty(appStorageData.Email))
      {
        StatusCallback(NetworkAndServiceCheckerStatus.SendEmailRequired);
        _ThreadRunning = false;
        return;
      }

      bool serviceAccess = CheckServiceAccess();
      // On a network error the completion handler has already shown an error and reported
      // NetworkError, so the run just ends.
      if (!serviceAccess && _NetworkError)
      {
        _ThreadRunning = false;
        return;
      }
      if (!serviceAccess)
      {
        ShowMessage("SMS Easy Type Service cannot validate your access key anymore. After clicking OK, you can register again (at no cost).");
        StatusCallback(NetworkAndServiceCheckerStatus.SendEmailRequired);
        _ThreadRunning = false;
        return;
      }

      if (!appStorageData.V30LinkSent)
      {
        // The flag is stored before the notice is shown, so the notice and its SendEmailRequired
        // status appear on one run only. That run skips the form check.
        appStorageData.V30LinkSent = true;
        ShowMessage("Very important: SMS Easy Type V3.0 comes with a new SMS form with new features. After clicking OK, you can send the new link to your Email. Please use the new SMS form from now on. Thank you!");
        StatusCallback(NetworkAndServiceCheckerStatus.SendEmailRequired);
        _ThreadRunning = false;
        return;
      }

      bool formOpen = CheckFormOpen();
      // If the form is not open, no status callback is sent; only the form image shows the
      // failure.
      if (formOpen)
        StatusCallback(NetworkAndServiceCheckerStatus.Success);

      _ThreadRunning = false;
    }

    private bool CheckNetworkAvailability()
    {
      _ImageBlinkNetworkAvail.Start();
      //try again a couple of times.
      bool networkAvail = false;
      // Polls up to 20 times back to back with no delay, stopping at the first true.
      for (int i = 0; i < 20; i++)
      {
        networkAvail = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        if (networkAvail)
          break;
      }
      _ImageBlinkNetworkAvail.SetStatus(networkAvail);
      return networkAvail;
    }

    private bool? _ServiceLocationValid;
    private ServiceLocation _ServiceLocation;

    private bool CheckServiceLocation()
    {
      _ImageBlinkServiceLocation.Start();
      // A location already known from storage skips the download and counts as success.
      if (!string.IsNullOrEmpty(ServiceLocation.Current))
      {
        _ImageBlinkServiceLocation.Success();
        return true;
      }
      _ServiceLocation = new ServiceLocation();
      _ServiceLocation.UpdateServiceLocations(UpdateServiceLocationCompleted);
      // UpdateServiceLocationCompleted sets the field from the request's completion callback. This
      // loop only ends once that has happened.
      while (_ServiceLocationValid == null)
        Thread.Sleep(10);
      _ImageBlinkServiceLocation.SetStatus(_ServiceLocationValid.GetValueOrDefault());
      return (bool)_ServiceLocationValid;
    }
    private void UpdateServiceLocationCompleted(bool a_Success)
    {
      _ServiceLocationValid = a_Success;
    }

    private RobustWebRequest _RobustWebRequestServiceAccess;
    private string _LastMessage;

    private bool CheckServiceAccess()
    {
      AppStorageData appStorageData = new AppStorageData();

      _ImageBlinkServiceAccess.Start();
      _RobustWebRequestServiceAccess = new RobustWebRequest();
      // The value is true if either the license is a trial or this is the light version. For
      // example, a light build sends trial=True and light=True.
      string isTrial = (LicenseInfo.IsTrial() || _IsLightVersion).ToString();
      List<QueryParameter> parameters = new List<QueryParameter>
        {
          new QueryParameter() {Name = "email", Value = appStorageData.Email},
          new QueryParameter() {Name = "guid", Value = appStorageData.Guid},
          new QueryParameter() {Name = "ticks", Value = appStorageData.Ticks.ToString()},
          new QueryParameter() {Name = "version", Value = GetVersionNumber()},
          new QueryParameter() {Name = "trial", Value = isTrial},
          new QueryParameter() {Name = "light", Value = _IsLightVersion.ToString()},
        };
      _RobustWebRequestServiceAccess.DownloadString(RobustWebRequestServiceAccessComplete, "Access.aspx", parameters);
      while (_ServiceAccess == null)
        Thread.Sleep(10);
      _ImageBlinkServiceAccess.SetStatus(_ServiceAccess.GetValueOrDefault());
      return (bool)_ServiceAccess;
    }

    /// <summary>
    /// Takes the Version part of the assembly's full name. For example, "Name, Version=a.b.c.d,
    /// Culture=…" splits on ',' to " Version=a.b.c.d", which splits on '=' to "a.b.c.d".
    /// </summary>
    private static string GetVersionNumber()
    {
      Assembly assembly = Assembly.GetExecutingAssembly();
      string[] parts = assembly.FullName.Split(',');
      return parts[1].Split('=')[1];
    }

    private void RobustWebRequestServiceAccessComplete(RobustWebRequestResult a_RobustWebRequestInfo)
    {
      if (!a_RobustWebRequestInfo.Success)
      {
        a_RobustWebRequestInfo.ShowErrorMessage();
        StatusCallback(NetworkAndServiceCheckerStatus.NetworkError);
        // _NetworkError must be set before _ServiceAccess. CheckThread reads _NetworkError as soon
        // as _ServiceAccess stops being null, and the reverse order could let it miss the flag.
        _NetworkError = true;
        _ServiceAccess = false;
        return;
      }

      string result = a_RobustWebRequestInfo.Result;
      // Only a body starting with this exact utf-16 XML declaration and root element is parsed.
      // Anything else is treated as a malfunction.
      if (!result.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><ServiceAccessResponse"))
      {
        MessageBox.Show("Communication to SMS Service is currently malfunctioning. Please make sure that you have a full working internet connection. Close the app first and try again.");
        StatusCallback(NetworkAndServiceCheckerStatus.NetworkError);
        _NetworkError = true;
        _ServiceAccess = false;
        return;
      }
      ServiceAccessResponse serviceAccessResponse = XmlSerializeHelperSl.Deserialize<ServiceAccessResponse>(result); 
      // Assigning this releases the waiting check thread. The license handling and message boxes
      // below then run while the check continues.
      _ServiceAccess = serviceAccessResponse.AccessGranted;
      LicenseInfo.SetSmsSent(serviceAccessResponse.NumberOfSmsSent);
      if (LicenseInfo.IsTrial() && !_IsLightVersion)
      {
        int smsLeft = LicenseInfo.GetSmsLeft();
        // With no trial SMS left, the handler reports TrialExpired and returns before the server
        // message is considered.
        if (smsLeft <= 0)
        {
          MessageBox.Show("Trial mode expired. Please buy the full version. Thank you.");
          StatusCallback(NetworkAndServiceCheckerStatus.TrialExpired);
          return;
        }
        MessageBox.Show(string.Format("Trial mode. You have {0} SMS left.", smsLeft));
      }
      if (!string.IsNullOrEmpty(serviceAccessResponse.Message))
        if (serviceAccessResponse.Message != _LastMessage)
        {
          _LastMessage = serviceAccessResponse.Message;
          MessageBox.Show(serviceAccessResponse.Message);
        }
    }

    private RobustWebRequest _RobustWebRequestFormStatus;

    private bool CheckFormOpen()
    {
      _ImageBlinkFormOpen.Start();
      RequestFormStatus();
      // After 200 sleeps of 10 ms (about two seconds or more), FormOpenHintRequired is sent once.
      // Waiting then continues with no limit.
      int killCounter = 0;
      while (_FormOpen == null)
      {
        Thread.Sleep(10);
        killCounter++;
        if (killCounter == 200)
          StatusCallback(NetworkAndServiceCheckerStatus.FormOpenHintRequired);
      }
      _ImageBlinkFormOpen.SetStatus(_FormOpen.GetValueOrDefault());
      return (bool)_FormOpen;
    }

    private void RequestFormStatus()
    {
      _RobustWebRequestFormStatus = new RobustWebRequest();
      AppStorageData appStorageData = new AppStorageData();
      List<QueryParameter> parameters = new List<QueryParameter>
        {
          new QueryParameter() {Name = "guid", Value = appStorageData.Guid},
          new QueryParameter() {Name = "ticks", Value = appStorageData.Ticks.ToString()},
        };
      _RobustWebRequestFormStatus.DownloadString(RobustWebRequestFormStatusComplete, "FormStatus.aspx", parameters);
    }

    private void RobustWebRequestFormStatusComplete(RobustWebRequestResult a_RobustWebRequestInfo)
    {
      if (!a_RobustWebRequestInfo.Success)
      {
        a_RobustWebRequestInfo.ShowErrorMessage();
        StatusCallback(NetworkAndServiceCheckerStatus.NetworkError);
        _FormOpen = false;
        return;
      }
      string result = a_RobustWebRequestInfo.Result;
      // The restart marker leaves _FormOpen null and issues a fresh request, so CheckFormOpen
      // keeps waiting for its answer.
      if (result == "<!--RestartFormRequest-->")
      {
        RequestFormStatus();
        return;
      }
      // Any body other than the FormOpen marker counts as the form being closed.
      _FormOpen = result == "<!--FormOpen-->";
    }
  }
}
