/*
 * Adds null-tolerant display helpers for Telegram users, chats and messages. Titles fall back
 * through name, username, phone and id, and ids are 0 for null.
 */
using System;
using System.Linq;
using Telegram.Td.Api;

namespace Telegram
{
    public static class Extensions
    {
        /// <summary>
        /// Reads only one level down: if there is an inner exception its message is used, otherwise
        /// the outer one, and a null message becomes empty.
        /// </summary>
        public static string GetMessage(this Exception ex)
        {
            if (ex.InnerException != null)
                return ex.InnerException.Message ?? "";
            else
                return ex.Message ?? "";
        }

        public static string GetTitle(this User user)
        {
            if (user == null)
                return "";

            // Null names concatenate as empty parts, so with both names missing the single space
            // trims to empty and the username is tried next; "Ann" with a null last name gives
            // "Ann".
            var x = (user.FirstName + " " + user.LastName).Trim();
            if (x.Length > 0)
                return x;

            x = (user.GetUsername() ?? "").Trim();
            if (x.Length > 0)
                return "@" + x;

            x = (user.PhoneNumber ?? "").Trim();
            if (x.Length > 0)
                return x;

            return string.Format("{0}", user.Id).Trim();
        }

        public static string GetTitle(this Chat chat)
        {
            if (chat == null)
                return "";

            var x = (chat.Title ?? "").Trim();
            if (x.Length > 0)
                return x;

            return string.Format("{0}", chat.Id).Trim();
        }

        public static string GetUsername(this User user)
        {
            if (user == null)
                return "";

            if (user.Usernames == null)
                return "";

            // Prefers the first active username, then the first disabled one, then the editable
            // one, and returns empty when there is none.
            if (user.Usernames.ActiveUsernames != null && user.Usernames.ActiveUsernames.Length > 0)
            {
                return user.Usernames.ActiveUsernames.First();
            }
            else if (user.Usernames.DisabledUsernames != null && user.Usernames.DisabledUsernames.Length > 0)
            {
                return user.Usernames.DisabledUsernames.First();
            }

            return user.Usernames.EditableUsername ?? "";
        }

        public static long GetId(this Chat raw)
        {
            if (raw == null)
            {
                return 0;
            }
            return raw.Id;
        }

        public static long GetId(this User user)
        {
            if (user == null)
            {
                return 0;
            }
            return user.Id;
        }

        public static DateTime ToDate(this Td.Api.Message me)
        {
            // Date counts seconds since the Unix epoch. The base value has unspecified kind, which
            // ToLocalTime treats as UTC, so 86400 gives one day after the epoch converted to local
            // time.
            var dateTime = new DateTime(1970, 1, 1, 0, 0, 0);
            return dateTime.AddSeconds(me.Date).ToLocalTime();
        }
    }
}
