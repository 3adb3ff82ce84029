/*
 * Adds a Timeout setting to ClassProxy's ProxyItem through a partial class.
 */
using System;

namespace Telegram
{
    public partial class ClassProxy
    {
        public partial class ProxyItem
        {
            public int Timeout { get; set; }
        }
    }
}
