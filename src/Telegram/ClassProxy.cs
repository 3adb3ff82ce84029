using System;

namespace Telegram
{
    /// <summary>
    /// Reads the system proxy setting for a given host.
    /// </summary>
    public class ClassProxy
    {
        public class ProxyItem
        {
            public bool IsHTTP { get; set; } = true;
            public string Address { get; set; }
            public int Port { get; set; }
            public int Timeout { get; set; }
            public bool Authentication { get; set; } = false;
            public string Username { get; set; }
            public string Password { get; set; }

            public override string ToString() => Address;
        }

        /// <summary>
        /// Returns null when no proxy applies, meaning the system returns the host itself, or when
        /// the lookup throws. The result is always treated as HTTP with no credentials.
        /// </summary>
        public ProxyItem GetWebProxy(string hostURI)
        {
            try
            {
                var _uri = new Uri(hostURI);
                var _proxy = System.Net.WebRequest.GetSystemWebProxy().GetProxy(_uri);
                ProxyItem _p = null;
                if ((_proxy != null) && (_proxy.AbsoluteUri != _uri.AbsoluteUri))
                {                    
                    _p = new ClassProxy.ProxyItem();
                    _p.IsHTTP = true;
                    _p.Address = _proxy.Host;
                    _p.Port = _proxy.Port;
                    _p.Timeout = 60000;
                    _p.Authentication = false;
                }
                return _p;
            }
            catch
            {
                return null;
            }
        }
    }
}
