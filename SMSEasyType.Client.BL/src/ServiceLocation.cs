/*
 * Chooses the base address for service calls. It downloads a text file from a fixed root whose
 * first three lines give the secure, unsecure and debug addresses, and keeps these candidates in
 * AppStorageData. When a secure address is given and not already marked unavailable, it pings that
 * address. A failed ping marks the secure address unavailable, so Current falls back to the
 * unsecure one. The completion callback receives true only after a ping has been attempted.
 */
using System;
using System.IO;
using System.Windows;

namespace SMSEasyType.Client.BL
{
  /// <summary>
  /// Address set read from the downloaded file, plus flags that decide which address Current
  /// returns.
  /// </summary>
  public class ServiceLocationCandidates
  {
    public string ServiceLocationSecure;
    public string ServiceLocationUnsecure;
    public string ServiceLocationDebug;
    public bool SecureUnavailable;
    public bool InDebugMode;
  }

  public class ServiceLocation
  {
    private const string c_ServiceLocationRoot = "http://www.app-host.example/SmsEasyType/";
    private const string c_ServiceLocationFile = "ServiceLocation3.txt";
    private const string c_ServiceLocationPing = "Ping.aspx";
    private UpdateServiceLocationsComplete _UpdateServiceLocationsComplete;
    private RobustWebRequest _RobustWebRequest;

    /// <summary>
    /// Backed by AppStorageData, so every instance and the static accessors share one candidates
    /// object.
    /// </summary>
    private static ServiceLocationCandidates ServiceLocationCandidates
    {
      get { return AppStorageData.ServiceLocationCandidates; }
      set { AppStorageData.ServiceLocationCandidates = value; }
    }

    public void UpdateServiceLocations(UpdateServiceLocationsComplete a_UpdateServiceLocationsComplete)
    {
      _UpdateServiceLocationsComplete = a_UpdateServiceLocationsComplete;
      _RobustWebRequest = new RobustWebRequest(c_ServiceLocationRoot);
      _RobustWebRequest.DownloadString(ServiceLocationsLoaded, c_ServiceLocationFile, null);
    }

    private void ServiceLocationsLoaded(RobustWebRequestResult a_RobustWebRequestResult)
    {
      if (a_RobustWebRequestResult.Success)
      {
        bool oldSecureUnavailable = false;
        if (ServiceLocationCandidates != null)
          oldSecureUnavailable = ServiceLocationCandidates.SecureUnavailable;
        // The new object carries over only SecureUnavailable. InDebugMode is reset to false and
        // any address missing from the file stays null.
        ServiceLocationCandidates = new ServiceLocationCandidates { SecureUnavailable = oldSecureUnavailable };
        using (StringReader sr = new StringReader(a_RobustWebRequestResult.Result))
        {
          int count = 0;
          string line;
          // Lines after the third are ignored. A file with fewer lines leaves the later addresses
          // null.
          while ((line = sr.ReadLine()) != null)
          {
            if (count == 0)
              ServiceLocationCandidates.ServiceLocationSecure = line;
            if (count == 1)
              ServiceLocationCandidates.ServiceLocationUnsecure = line;
            if (count == 2)
              ServiceLocationCandidates.ServiceLocationDebug = line;
            count++;
          }
        }
        // The secure line must begin with "http" in any letter case. For example, an empty first
        // line makes the callback receive false.
        if (ServiceLocationCandidates.ServiceLocationSecure != null && ServiceLocationCandidates.ServiceLocationSecure.ToLower().StartsWith("http"))
        {
          if (!oldSecureUnavailable)
          {
            _RobustWebRequest = new RobustWebRequest(ServiceLocationCandidates.ServiceLocationSecure);
            _RobustWebRequest.DownloadString(SecureServiceLocationChecked, c_ServiceLocationPing, null);
          }
          else
          {
            // When secure was already marked unavailable, no ping is made and false is reported,
            // even though an unsecure address was stored.
            if (_UpdateServiceLocationsComplete != null)
              _UpdateServiceLocationsComplete(false);
          }
        }
        else
        {
          _UpdateServiceLocationsComplete(false);
        }
      }
      else
      {
        if (_UpdateServiceLocationsComplete != null)
          _UpdateServiceLocationsComplete(false);
      }
    }

    private void SecureServiceLocationChecked(RobustWebRequestResult a_RobustWebRequestResult)
    {
      // A failed ping still reports true. The result is only recorded in the flag that steers
      // Current to the unsecure address.
      if (!a_RobustWebRequestResult.Success)
        ServiceLocationCandidates.SecureUnavailable = true;
      if (_UpdateServiceLocationsComplete != null)
        _UpdateServiceLocationsComplete(true);
    }

    public static string Current
    {
      get
      {
        if (ServiceLocationCandidates == null)
          return null;
        // Debug mode takes precedence over both other addresses.
        if (ServiceLocationCandidates.InDebugMode)
          return ServiceLocationCandidates.ServiceLocationDebug;
        if (ServiceLocationCandidates.SecureUnavailable)
          return ServiceLocationCandidates.ServiceLocationUnsecure;
        else
          return ServiceLocationCandidates.ServiceLocationSecure;
      }
    }

    public static string Secure
    {
      get
      {
        if (ServiceLocationCandidates == null)
          return null;
        return ServiceLocationCandidates.ServiceLocationSecure;
      }
    }

    public static void MarkSecureUnavailable()
    {
      // Has no effect before any candidates have been loaded.
      if (ServiceLocationCandidates != null)
      {
        ServiceLocationCandidates.SecureUnavailable = true;
      }
    }

  }
}
