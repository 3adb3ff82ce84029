// Stand-in for Telegram's servers behind TDLib: one in-memory server for every Client of the
// process, reading its accounts and groups from world.txt beside this assembly. It answers the
// functions the project sends from the request and the world, and passes messages between the
// signed-in clients. Nothing is kept between processes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telegram.Td.Api;

namespace Telegram.Td
{
    internal static class Server
    {
        private class Account
        {
            public User User;
            public string Code;
            public string Password;
            public HashSet<long> Chats = new HashSet<long>();
        }

        private class Session
        {
            public AuthorizationState State;
            public Account Account;
            public string FilesDirectory;
            public HashSet<long> KnownChats = new HashSet<long>();
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<long, Account> Accounts = new Dictionary<long, Account>();
        private static readonly Dictionary<long, Chat> Groups = new Dictionary<long, Chat>();
        private static readonly Dictionary<long, long[]> Members = new Dictionary<long, long[]>();
        private static readonly Dictionary<int, string> Files = new Dictionary<int, string>();
        private static readonly Dictionary<Client, Session> Sessions = new Dictionary<Client, Session>();
        private static readonly string Storage = Path.Combine(Path.GetTempPath(), "tdlib-stand-in", Guid.NewGuid().ToString("N"));
        private static long NextMessageId = 0;

        static Server()
        {
            string world = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "world.txt");
            foreach (string raw in System.IO.File.ReadAllLines(world))
            {
                string line = raw.Trim();
                if (line.StartsWith("user "))
                {
                    string[] f = line.Substring(5).Split('|');
                    var user = new User
                    {
                        Id = long.Parse(f[0]), PhoneNumber = Digits(f[1]), FirstName = f[3], LastName = f[4],
                        Usernames = new Usernames { ActiveUsernames = new[] { f[2] }, DisabledUsernames = new string[0], EditableUsername = f[2] },
                    };
                    Accounts[user.Id] = new Account { User = user, Code = f[5], Password = f.Length > 6 ? f[6] : "" };
                }
                else if (line.StartsWith("group "))
                {
                    string[] f = line.Substring(6).Split('|');
                    long id = long.Parse(f[0]);
                    Groups[id] = new Chat { Id = id, Title = f[1], Type = new ChatTypeBasicGroup(-id) };
                    Members[id] = f[2].Split(',').Select(long.Parse).ToArray();
                    foreach (long member in Members[id]) Accounts[member].Chats.Add(id);
                }
            }
        }

        private static string Digits(string value) => new string((value ?? "").Where(char.IsDigit).ToArray());

        internal static void Attach(Client client)
        {
            lock (Sync) Sessions[client] = new Session();
            SetState(client, new AuthorizationStateWaitTdlibParameters());
        }

        private static BaseObject SetState(Client client, AuthorizationState state)
        {
            lock (Sync) Sessions[client].State = state;
            client.Post(new UpdateAuthorizationState(state));
            return new Ok();
        }

        /// <summary>The chat as one account sees it: a group, or the private chat with a user.</summary>
        private static Chat ChatObject(long chatId)
        {
            if (Groups.TryGetValue(chatId, out Chat group)) return group;
            User user = Accounts[chatId].User;
            return new Chat { Id = chatId, Title = (user.FirstName + " " + user.LastName).Trim(), Type = new ChatTypePrivate(chatId) };
        }

        /// <summary>Makes the chat known to the client, with an UpdateNewChat the first time.</summary>
        private static Chat Know(Client client, long chatId)
        {
            Chat chat = ChatObject(chatId);
            if (Sessions[client].KnownChats.Add(chatId)) client.Post(new UpdateNewChat(chat));
            return chat;
        }

        internal static BaseObject Execute(Client client, Function function)
        {
            lock (Sync)
            {
                Session session = Sessions[client];
                switch (function)
                {
                    // Only the two directories are read here, and every other parameter is
                    // ignored. A zero ApiId or empty ApiHash is accepted, unlike TDLib, which
                    // answers with an error when no valid api_id is given.
                    case SetTdlibParameters p when session.State is AuthorizationStateWaitTdlibParameters:
                        session.FilesDirectory = p.FilesDirectory ?? Path.Combine(p.DatabaseDirectory ?? Storage, "files");
                        return SetState(client, new AuthorizationStateWaitPhoneNumber());
                    case SetAuthenticationPhoneNumber p when session.State is AuthorizationStateWaitPhoneNumber:
                        session.Account = Accounts.Values.FirstOrDefault(a => a.User.PhoneNumber == Digits(p.PhoneNumber));
                        if (session.Account == null) return new Error(400, "PHONE_NUMBER_INVALID");
                        return SetState(client, new AuthorizationStateWaitCode());
                    case CheckAuthenticationCode c when session.State is AuthorizationStateWaitCode:
                        if (c.Code != session.Account.Code) return new Error(400, "PHONE_CODE_INVALID");
                        if (session.Account.Password.Length > 0) return SetState(client, new AuthorizationStateWaitPassword());
                        return SetState(client, new AuthorizationStateReady());
                    case CheckAuthenticationPassword c when session.State is AuthorizationStateWaitPassword:
                        if (c.Password != session.Account.Password) return new Error(400, "PASSWORD_HASH_INVALID");
                        return SetState(client, new AuthorizationStateReady());
                    case Close _:
                        SetState(client, new AuthorizationStateClosing());
                        SetState(client, new AuthorizationStateClosed());
                        client.Closed = true;
                        return new Ok();
                }

                if (!(session.State is AuthorizationStateReady)) return new Error(401, "Unauthorized");

                switch (function)
                {
                    case GetMe _:
                        return session.Account.User;
                    case GetUser g:
                        return Accounts.TryGetValue(g.UserId, out Account user) ? (BaseObject)user.User : new Error(404, "User not found");
                    case GetChat g:
                        return session.KnownChats.Contains(g.ChatId) ? (BaseObject)ChatObject(g.ChatId) : new Error(400, "Chat not found");
                    case SearchPublicChat s:
                        // Matches users' editable usernames only, ignoring case. TDLib's public
                        // chat search also finds channels and supergroups, and by any of a chat's
                        // active usernames.
                        Account named = Accounts.Values.FirstOrDefault(a => string.Equals(a.User.Usernames.EditableUsername, s.Username.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
                        return named == null ? new Error(400, "USERNAME_NOT_OCCUPIED") : (BaseObject)Know(client, named.User.Id);
                    case SearchUserByPhoneNumber s:
                        Account phone = Accounts.Values.FirstOrDefault(a => a.User.PhoneNumber == Digits(s.PhoneNumber));
                        return phone == null ? new Error(404, "Not Found") : (BaseObject)phone.User;
                    case CreatePrivateChat c:
                        return Accounts.ContainsKey(c.UserId) ? (BaseObject)Know(client, c.UserId) : new Error(400, "User not found");
                    case LoadChats _:
                        long[] fresh = session.Account.Chats.Where(id => !session.KnownChats.Contains(id)).ToArray();
                        foreach (long id in fresh) Know(client, id);
                        return fresh.Length > 0 ? (BaseObject)new Ok() : new Error(404, "Not Found");
                    case SendMessage m:
                        return Send(client, session, m);
                    // Copies the whole stored file at once and answers with it already complete,
                    // ignoring Priority, Offset, Limit and Synchronous. TDLib downloads
                    // asynchronously unless Synchronous is set and reports progress through
                    // UpdateFile.
                    case DownloadFile d:
                        if (!Files.TryGetValue(d.FileId, out string stored)) return new Error(400, "File not found");
                        string target = Path.Combine(session.FilesDirectory, "documents", Path.GetFileName(stored));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        System.IO.File.Copy(stored, target, true);
                        return new Api.File { Id = d.FileId, Size = new FileInfo(target).Length, Local = new LocalFile { Path = target, IsDownloadingCompleted = true } };
                }

                return new Error(400, "Method not supported: " + function);
            }
        }

        private static BaseObject Send(Client client, Session session, SendMessage m)
        {
            if (!session.KnownChats.Contains(m.ChatId)) return new Error(400, "Chat not found");

            MessageContent content;
            if (m.InputMessageContent is InputMessageText text)
            {
                content = new MessageText { Text = new FormattedText(text.Text?.Text ?? "") };
            }
            else if (m.InputMessageContent is InputMessageDocument document && document.Document is InputFileLocal local)
            {
                if (!System.IO.File.Exists(local.Path)) return new Error(400, "File not found: " + local.Path);
                int fileId = Files.Count + 1;
                string stored = Path.Combine(Storage, fileId.ToString(), Path.GetFileName(local.Path));
                Directory.CreateDirectory(Path.GetDirectoryName(stored));
                System.IO.File.Copy(local.Path, stored);
                Files[fileId] = stored;
                var file = new Api.File { Id = fileId, Size = new FileInfo(stored).Length, Local = new LocalFile { Path = "", IsDownloadingCompleted = false } };
                content = new MessageDocument { Document = new Document { FileName = Path.GetFileName(local.Path), DocumentValue = file }, Caption = document.Caption ?? new FormattedText("") };
            }
            else
            {
                return new Error(400, "Unsupported message content");
            }

            long sender = session.Account.User.Id;
            // The message is returned and posted as already sent, with a small running id (1, 2,
            // 3, …). TDLib first gives an outgoing message a pending sending state and a temporary
            // id, then reports the server's id in UpdateMessageSendSucceeded.
            var message = new Message
            {
                Id = ++NextMessageId, SenderId = new MessageSenderUser(sender), ChatId = m.ChatId, IsOutgoing = true,
                Date = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), MessageThreadId = m.MessageThreadId, Content = content,
            };
            client.Post(new UpdateNewMessage(message));

            long[] members = Members.TryGetValue(m.ChatId, out long[] group) ? group : new[] { m.ChatId };
            if (!Groups.ContainsKey(m.ChatId))
            {
                session.Account.Chats.Add(m.ChatId);
                Accounts[m.ChatId].Chats.Add(sender);
            }
            foreach (var other in Sessions.Where(s => s.Key != client && s.Value.State is AuthorizationStateReady && s.Value.Account.User.Id != sender && members.Contains(s.Value.Account.User.Id)))
            {
                long chatId = Groups.ContainsKey(m.ChatId) ? m.ChatId : sender;
                Know(other.Key, chatId);
                other.Key.Post(new UpdateNewMessage(new Message
                {
                    Id = message.Id, SenderId = message.SenderId, ChatId = chatId, IsOutgoing = false,
                    Date = message.Date, MessageThreadId = message.MessageThreadId, Content = content,
                }));
            }
            return message;
        }
    }
}
