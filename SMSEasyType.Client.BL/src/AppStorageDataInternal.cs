/*
 * Plain holder of an email, a guid string and a tick count in public fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace SMSEasyType.Client.BL
{
  public class AppStorageDataInternal
  {
    public string Email;
    public string Guid;
    public long Ticks;
  }
}
