/*
 * Stand-in of the Windows Phone 7 platform: IsolatedStorageSettings. One store for the app, kept in
 * a file of the user's so that its values survive a restart, as on the phone. Reading gives back the
 * very object stored; each value is written with XmlSerializer under its type's name.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private static IsolatedStorageSettings s_ApplicationSettings;
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>();

        private static string s_StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SMSEasyType", "ApplicationSettings.xml");

        /// <summary>
        /// The file of the store; another file is read anew
        /// </summary>
        public static string StorePath
        {
            get { return s_StorePath; }
            set
            {
                s_StorePath = value;
                Reload();
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return s_ApplicationSettings ?? (s_ApplicationSettings = Load()); }
        }

        public object this[string a_Key]
        {
            get
            {
                lock (_Values)
                {
                    return _Values[a_Key];
                }
            }
            set
            {
                lock (_Values)
                {
                    _Values[a_Key] = value;
                    Save();
                }
            }
        }

        public bool Contains(string a_Key)
        {
            lock (_Values)
            {
                return _Values.ContainsKey(a_Key);
            }
        }

        public void Add(string a_Key, object a_Value)
        {
            lock (_Values)
            {
                _Values.Add(a_Key, a_Value);
                Save();
            }
        }

        public void Save()
        {
            lock (_Values)
            {
                var l_Root = new XElement("Settings");
                foreach (var l_Pair in _Values)
                {
                    if (l_Pair.Value == null)
                    {
                        continue;
                    }

                    var l_Writer = new StringWriter();
                    new XmlSerializer(l_Pair.Value.GetType()).Serialize(l_Writer, l_Pair.Value);
                    l_Root.Add(new XElement("Setting", new XAttribute("Key", l_Pair.Key), new XAttribute("Type", l_Pair.Value.GetType().AssemblyQualifiedName), l_Writer.ToString()));
                }

                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                l_Root.Save(StorePath);
            }
        }

        /// <summary>
        /// A new start of the app reads the store anew
        /// </summary>
        internal static void Reload()
        {
            s_ApplicationSettings = null;
        }

        private static IsolatedStorageSettings Load()
        {
            var l_Settings = new IsolatedStorageSettings();
            if (File.Exists(StorePath))
            {
                foreach (var l_Setting in XElement.Load(StorePath).Elements())
                {
                    var l_Type = Type.GetType((string)l_Setting.Attribute("Type"), true);
                    l_Settings._Values[(string)l_Setting.Attribute("Key")] = new XmlSerializer(l_Type).Deserialize(new StringReader(l_Setting.Value));
                }
            }

            return l_Settings;
        }
    }
}
