/*
 * Loads proxy settings from an INI file in the user's application-data folder when ClassProxy is
 * constructed, and turns them into a ProxyItem for a given address. The private IniFile parser
 * reads the whole file into a dictionary keyed by lower-case "[section]key" and stores repeated
 * keys with "~2", "~3" suffixes. A "Telegram" section replaces the "Main" section only when it has
 * a Default key that reads as false. GetWebProxy then picks the system proxy, the manual settings,
 * or none at all. Errors while loading leave default or partly loaded values, and errors while
 * building the proxy give null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Security.Cryptography;

namespace Telegram
{
    public partial class ClassProxy
    {
        private static string ToBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Input that is not valid Base64 comes back unchanged instead of throwing.
        /// </summary>
        private static string FromBase64(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch
            {

            }

            return value;
        }

        /// <summary>
        /// A read-only INI reader. It parses the whole file at once when TheFile is assigned, and
        /// all lookups then work from memory.
        /// </summary>
        private class IniFile
        {
            private string theFile = null;
            private Dictionary<string, string> dictionary = new Dictionary<string, string>();

            public IniFile(string file, string commentDelimiter = ";")
            {
                CommentDelimiter = commentDelimiter;
                TheFile = file;
            }

            public IniFile()
            {
                CommentDelimiter = ";";
            }

            public string CommentDelimiter
            {
                get;
                set;
            }

            public string TheFile
            {
                get
                {
                    return theFile;
                }

                // Assigning clears what was loaded before. A path that does not exist leaves
                // TheFile null and no values, so every getter returns its default.
                set
                {
                    theFile = null;
                    dictionary.Clear();

                    if (File.Exists(value))
                    {
                        theFile = value;

                        using (StreamReader sr = new StreamReader(theFile))
                        {
                            string line = "";
                            string section = "";

                            while ((line = sr.ReadLine()) != null)
                            {
                                line = line.Trim();

                                if (line.Length == 0) continue;
                                // Only lines that start with the delimiter after trimming are
                                // skipped. Text after a delimiter later in a line stays part of
                                // the value.
                                if (!string.IsNullOrEmpty(CommentDelimiter) && line.StartsWith(CommentDelimiter)) continue;

                                if (line.StartsWith("[") && line.Contains("]"))
                                {
                                    int index1 = line.IndexOf(']');
                                    // The section name is the text between '[' and the first ']'.
                                    // "[ Main ] x" gives "Main", and keys that come before any
                                    // header are stored under "[]".
                                    section = line.Substring(1, index1 - 1).Trim();
                                }
                                else if (line.Contains("="))
                                {
                                    // The line is split at the first '=', so values may contain
                                    // '='. "a=b=c" gives key "a" and value "b=c".
                                    int index2 = line.IndexOf('=');
                                    string key = line.Substring(0, index2).Trim();
                                    string entry = line.Substring(index2 + 1).Trim();

                                    // Section and key are lower-cased and lookups do the same, so
                                    // names match case-insensitively while values keep their case.
                                    string s = string.Format("[{0}]{1}", section, key).ToLower();

                                    // Removes one pair of surrounding double quotes. The quoted
                                    // form is how a value keeps leading or trailing spaces, which
                                    // the earlier Trim would otherwise remove.
                                    if ((entry.StartsWith("\"")) && (entry.EndsWith("\""))) entry = entry.Substring(1, entry.Length - 2);

                                    // The first occurrence keeps the plain key. The second is
                                    // stored as "~2", the third as "~3", and so on. GetAllValues
                                    // reads them back in that order.
                                    if (dictionary.ContainsKey(s))
                                    {
                                        int i = 1;

                                        while (true)
                                        {
                                            string t = string.Format("{0}~{1}", s, ++i);

                                            if (!dictionary.ContainsKey(t))
                                            {
                                                dictionary.Add(t, entry);
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        dictionary.Add(s, entry);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            public bool TryGetValue(string section, string key, out string value)
            {
                string s = "";

                // The section may be passed with or without its brackets: "[Main]" and "Main" find
                // the same keys.
                if (section.StartsWith("[")) s = string.Format("{0}{1}", section, key);
                else s = string.Format("[{0}]{1}", section, key);

                return dictionary.TryGetValue(s.ToLower(), out value);
            }

            public string GetValue(string section, string key, string defaultValue = "")
            {
                if (!TryGetValue(section, key, out string value)) return defaultValue;
                return value;
            }

            public string this[string section, string key]
            {
                get
                {
                    return GetValue(section, key, "");
                }
            }

            public int GetInteger(string section, string key, int defaultValue = 0, int minValue = int.MinValue, int maxValue = int.MaxValue)
            {
                if (!TryGetValue(section, key, out string value)) return defaultValue;

                // A value that is not an integer is parsed as a double and cut toward zero, so
                // "7.9" gives 7. The result is then clamped to the given range. Both parses use
                // the current culture.
                if (!int.TryParse(value, out int ret))
                {
                    if (!double.TryParse(value, out double d)) return defaultValue;

                    ret = (int)d;
                }

                if (ret < minValue) ret = minValue;
                if (ret > maxValue) ret = maxValue;

                return ret;
            }

            public double GetDouble(string section, string key, double defaultValue = 0, double minValue = double.MinValue, double maxValue = double.MaxValue)
            {
                if (!TryGetValue(section, key, out string value)) return defaultValue;

                if (!double.TryParse(value, out double ret)) return defaultValue;

                if (ret < minValue) ret = minValue;
                if (ret > maxValue) ret = maxValue;

                return ret;
            }

            public bool GetBoolean(string section, string key, bool defaultValue = false)
            {
                if (!TryGetValue(section, key, out string value)) return defaultValue;

                // Everything except "0" or text beginning with 'f' in either case counts as true.
                // "no" gives true, while "False" gives false.
                return ((value != "0") && (!value.StartsWith("f", true, null)));
            }

            /// <summary>
            /// Returns null when the key is absent. Otherwise it returns the first value and then
            /// "~2", "~3" and so on, stopping at the first missing number.
            /// </summary>
            public string[] GetAllValues(string section, string key)
            {
                string s = "";

                if (section.StartsWith("[")) s = string.Format("{0}{1}", section, key).ToLower();
                else s = string.Format("[{0}]{1}", section, key).ToLower();

                if (!dictionary.TryGetValue(s, out string value)) return null;

                List<string> list = new List<string>();
                list.Add(value);

                int i = 1;

                while (true)
                {
                    string t = string.Format("{0}~{1}", s, ++i);

                    if (!dictionary.TryGetValue(t, out value))
                    {
                        break;
                    }

                    list.Add(value);
                }

                return list.ToArray();
            }
        }

        public bool NoProxy
        {
            get;
            set;
        } = false;

        public bool SystemProxy
        {
            get;
            set;
        } = false;

        public bool ManualProxy
        {
            get;
            set;
        } = false;

        public string Address
        {
            get;
            set;
        } = "";

        public int Port
        {
            get;
            set;
        } = 0;

        /// <summary>
        /// GetWebProxy reads 0 as HTTP, 1 as SOCKS and 2 as MTProto.
        /// </summary>
        public int Type
        {
            get;
            set;
        } = 0;

        public bool Authentication
        {
            get;
            set;
        } = false;

        public string Username
        {
            get;
            set;
        } = "";

        public string Password
        {
            get;
            set;
        } = "";

        public ClassProxy()
        {
            Initialize();
        }

        /// <summary>
        /// The file is proxy.ini in a "Setting" folder under the application-data folder.
        /// </summary>
        private void Initialize()
        {
            try
            {
                // shared data folder
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dataPath = Path.Combine(appDataPath, "Contoso Automation Data");
                string settingPath = Path.Combine(dataPath, "Setting");
                string proxyPath = Path.Combine(settingPath, "proxy.ini");
                IniFile ini = new IniFile(proxyPath, ";");

                // The loop body runs once. Returning uses the Telegram section, and break falls
                // through to the Main section.
                while (true)
                {
                    // The Telegram section applies only when its Default key exists and reads as
                    // false. A true Default, or no Default key at all, means the Main section is
                    // used.
                    if (ini.TryGetValue("Telegram", "Default", out _))
                    {
                        if (ini.GetBoolean("Telegram", "Default")) break;

                        NoProxy = ini.GetBoolean("Telegram", "NoProxy", false);
                        SystemProxy = ini.GetBoolean("Telegram", "SystemProxy", false);
                        ManualProxy = ini.GetBoolean("Telegram", "ManualProxy", false);

                        Address = ini.GetValue("Telegram", "Address", "");
                        Port = ini.GetInteger("Telegram", "Port");
                        Type = ini.GetInteger("Telegram", "Type");

                        Authentication = ini.GetBoolean("Telegram", "Authentication", false);
                        Username = FromBase64(ini.GetValue("Telegram", "Username", ""));
                        Password = ClassSystem.Decrypt(ini.GetValue("Telegram", "Password", ""));

                        return;
                    }


                    break;
                }
                    
                // These are read only when the Telegram section did not apply.
                NoProxy = ini.GetBoolean("Main", "NoProxy", false);
                SystemProxy = ini.GetBoolean("Main", "SystemProxy", false);
                ManualProxy = ini.GetBoolean("Main", "ManualProxy", false);

                Address = ini.GetValue("Main", "Address", "");
                Port = ini.GetInteger("Main", "Port");
                Type = ini.GetInteger("Main", "Type");

                Authentication = ini.GetBoolean("Main", "Authentication", false);
                Username = FromBase64(ini.GetValue("Main", "Username", ""));
                Password = ClassSystem.Decrypt(ini.GetValue("Main", "Password", ""));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Null means connect directly. That is the result when NoProxy is set, when neither proxy
        /// flag is set, or when the system proxy bypasses this address. SystemProxy is checked
        /// before ManualProxy.
        /// </summary>
        public ProxyItem GetWebProxy(string address)
        {
            ProxyItem w = null;

            try
            {
                Uri uri = new Uri(address);

                if (SystemProxy)
                {
                    // GetProxy returns the address itself when no proxy applies. Comparing both
                    // without trailing slashes detects that case, so no proxy is returned.
                    Uri proxyUri = WebRequest.DefaultWebProxy.GetProxy(uri);

                    if (address.TrimEnd(new char[] { '/' }) != proxyUri.ToString().TrimEnd(new char[] { '/' }))
                    {
                        w = new ProxyItem()
                        {
                            IsHTTP = true,
                            Address = proxyUri.Host,
                            Port = proxyUri.Port
                        };

                        // Credentials come only from a "user:pass" part of the proxy URI. Without
                        // one, the item has no authentication.
                        string[] a = proxyUri.UserInfo.Split(new char[] { ':' });
                        if (a.Length >= 2)
                        {
                            w.Authentication = true;
                            w.Username = a[0];
                            w.Password = a[1];
                        }
                    }
                }
                else if (ManualProxy)
                {
                    // The type only chooses the protocol flag. Address, port and credentials are
                    // copied the same way for all three.
                    if (Type == 0)
                    {
                        w = new ProxyItem
                        {
                            IsHTTP = true
                        };
                    }
                    else if (Type == 1)
                    {
                        w = new ProxyItem
                        {
                            IsSOCKS = true
                        };
                    }
                    else if (Type == 2)
                    {
                        w = new ProxyItem
                        {
                            IsMTPROTO = true
                        };
                    }

                    w.Address = Address;
                    w.Port = Port;
                    w.Authentication = Authentication;
                    w.Username = Username;
                    w.Password = Password;
                }
            }
            catch
            {

            }

            return w;
        }

        public partial class ProxyItem
        {
            public bool IsHTTP
            {
                get; set;
            } = false;

            public bool IsSOCKS
            {
                get; set;
            } = false;

            public bool IsMTPROTO
            {
                get; set;
            } = false;

            public string Address
            {
                get; set;
            } = "";

            public int Port
            {
                get; set;
            } = 0;

            public bool Authentication
            {
                get; set;
            } = false;

            public string Username
            {
                get; set;
            } = "";

            public string Password
            {
                get; set;
            } = "";

            public override string ToString()
            {
                // Only HTTP and SOCKS have their own label. Any other item, MTProto included, is
                // shown as "Unknown".
                if (IsHTTP) return string.Format("HTTP: {0} : {1} => Auth ({2}) => {3} : {4}", Address, Port, Authentication, Username, Password);
                else if (IsSOCKS) return string.Format("SOCKS: {0} : {1} => Auth ({2}) => {3} : {4}", Address, Port, Authentication, Username, Password);

                return string.Format("Unknown: {0} : {1} => Auth ({2}) => {3} : {4}", Address, Port, Authentication, Username, Password);
            }
        }
    }
}
