/*
 * Wraps the application-wide IsolatedStorageSettings dictionary in typed properties, one key per
 * property, with each key equal to the property name. Every getter goes through GetValueOrDefault,
 * so a key that was never written reads as the type's default: false, 0 or null. All state lives
 * in the shared settings dictionary rather than in fields. Any new AppStorageData instance
 * therefore sees values written through another one, which is how other classes read Guid, Ticks
 * and Email on demand. Most setters write through the indexer; the two nullable flags go through
 * SetValue.
 */
using System.IO.IsolatedStorage;

namespace SMSEasyType.Client.BL
{
    /// <summary>
    /// Data stored in IsolatedStorage
    /// </summary>
    public class AppStorageData
    {
        private const string c_FileName = "AppStorageData";

        /// <summary>
        /// V20LinkSent
        /// </summary>
        public bool V20LinkSent
        {
            get
            {
                return GetValueOrDefault<bool>("V20LinkSent");
            }
            set
            {
               IsolatedStorageSettings.ApplicationSettings["V20LinkSent"] = value;
            }
        }

        /// <summary>
        /// V30LinkSent
        /// </summary>
        public bool V30LinkSent
        {
            get
            {
                return GetValueOrDefault<bool>("V30LinkSent");
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["V30LinkSent"] = value;
            }
        }

        /// <summary>
        /// Email
        /// </summary>
        public string Email
        {
            get
            {
                return GetValueOrDefault<string>("Email");
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["Email"] = value;
            }
        }

        /// <summary>
        /// Guid
        /// </summary>
        public string Guid
        {
            get
            {
                return GetValueOrDefault<string>("Guid");
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["Guid"] = value;
            }
        }

        /// <summary>
        /// ServiceLocationCandidates
        /// </summary>
        public static ServiceLocationCandidates ServiceLocationCandidates
        {
            get
            {
                // Static, unlike the other properties, so callers reach it without creating an
                // instance; it still reads and writes the same shared settings dictionary.
                return GetValueOrDefault<ServiceLocationCandidates>("ServiceLocationCandidates");
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["ServiceLocationCandidates"] = value;
            }
        }

        /// <summary>
        /// Ticks
        /// </summary>
        public long Ticks
        {
            get
            {
                return GetValueOrDefault<long>("Ticks");
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["Ticks"] = value;
            }
        }

        /// <summary>
        /// AdsClicked
        /// </summary>
        public long AdsClicked
        {
            get
            {
                return GetValueOrDefault<long>("AdsClicked");
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["AdsClicked"] = value;
            }
        }

        /// <summary>
        /// SaveSmsOnServer
        /// </summary>
        public bool? SaveSmsOnServer
        {
            get
            {
                // Stored as the strings "true" and "false" rather than as a bool, so this getter
                // maps them back; a missing key and any other string both read as null.
                var l_Str = GetValueOrDefault<string>("SaveSmsOnServer");

                switch (l_Str)
                {
                    case "true":
                        return true;

                    case "false":
                        return false;

                    default:
                        return null;
                }
            }
            set
            {
                // Assigning null matches neither branch, so a previously stored "true" or "false"
                // stays in place.
                if (value == true)
                {
                    SetValue("SaveSmsOnServer", "true");
                }
                else if (value == false)
                {
                    SetValue("SaveSmsOnServer", "false");
                }
            }
        }

        /// <summary>
        /// SaveNumberOnServer
        /// </summary>
        public bool? SaveNumberOnServer
        {
            get
            {
                // Unlike SaveSmsOnServer, this flag is stored as a boxed bool?, so the cast in
                // GetValueOrDefault expects a bool or null under this key.
                return GetValueOrDefault<bool?>("SaveNumberOnServer");
            }
            set
            {
                SetValue("SaveNumberOnServer", value);
            }
        }

        #region ********** Utils ********** 

        private static T GetValueOrDefault<T>(string a_Key)
        {
            // Checking Contains first avoids reading a missing key. The cast then unboxes or
            // converts the stored object, so a value stored with a different type, such as a
            // string read as bool, throws InvalidCastException.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(a_Key))
            {
                return (T) IsolatedStorageSettings.ApplicationSettings[a_Key];
            }

            return default(T);
        }

        private static void SetValue(string a_Key, object a_Value)
        {
            // Chooses between updating an existing entry and adding a new one, so callers need not
            // know whether the key exists.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(a_Key))
            {
                IsolatedStorageSettings.ApplicationSettings[a_Key] = a_Value;
            }
            else
            {
                IsolatedStorageSettings.ApplicationSettings.Add(a_Key, a_Value);
            }
        }

        #endregion
    }
}
