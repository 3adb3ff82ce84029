/*
 * Stores a chat's numeric id and sender username, built from an incoming message or parsed from
 * and written back to an "id|username" line.
 */
namespace Telegram
{
    public class BotChat
    {
        public long Id { get; set; } = 0;
        public string Username { get; set; } = "";

        public BotChat() { }

        internal static BotChat Create(BotMessage message)
        {
            var ch = new BotChat();
            // Any exception is swallowed, so a failure reading the sender keeps the Id already set
            // and an empty username.
            try {
                ch.Id = message.ChatId;
                ch.Username = message.From ?? "";
            } catch { }
            return ch;
        }

        internal static BotChat Import(string str)
        {
            var ch = new BotChat();
            var arr = str.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (arr.Length > 0 && long.TryParse(arr[0], out long id))
                ch.Id = id;
            else
                return null;
            // Empty fields are removed, so "5|" yields one item, arr[1] throws and Username stays
            // empty.
            try
            {
                ch.Username = arr[1];
            } catch { }
            return ch;
        }

        internal string Export()
        {
            return $"{Id}|{Username}";
        }
    }
}
