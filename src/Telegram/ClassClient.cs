/*
 * Wraps a TDLib user session. ClassClient signs in, tracks chats reported by updates, queues
 * incoming messages as ClientMessage objects, and resolves destination text into CacheItem entries
 * before sending text or files. ClientChat and ClientMessage are read-only views over raw Chat,
 * User and Message objects. Most of their properties give an empty string or zero when a part is
 * missing. UpdateHandler calls back into OnAuthorizationStateUpdated, OnUpdateNewChat and
 * OnUpdateNewMessage, and the chat list, message queue and destination cache are synchronized
 * collections shared by those callback threads and the callers. CreateConnection has to run first,
 * because SendWaiter and every send use the client object it creates.
 */
using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using Telegram.Td;
using Telegram.Td.Api;
using SimpleLogger;

namespace Telegram
{
    /// <summary>
    /// A chat as ClassClient.GetChats hands it out, plus the user on the other side when the chat
    /// is private.
    /// </summary>
    public class ClientChat
    {
        /// <summary>
        /// True only once SetUser has given a non-null user, which GetChats does for private chats.
        /// A chat built without SetUser, or whose user lookup timed out, reports false whatever its
        /// type.
        /// </summary>
        public bool IsPrivate
        {
            get
            {
                return (RawUser != null);
            }
        }

        public long Id
        {
            get
            {
                // Zero stands for "no chat", so a ClientChat built from null still answers without
                // throwing.
                return (RawChat?.Id ?? 0);
            }
        }

        public string Title
        {
            get
            {
                return (RawChat?.Title ?? "");
            }
        }

        public long UserId
        {
            get
            {
                return (RawUser?.Id ?? 0);
            }
        }

        public string UserName
        {
            get
            {
                // Unlike UserId, this reads through RawUser without a null check, so it expects
                // SetUser to have supplied a user.
                return RawUser.GetUsername();
            }
        }

        public string PhoneNumber
        {
            get
            {
                return RawUser.PhoneNumber;
            }
        }

        public Chat Chat
        {
            get
            {
                return RawChat;
            }
        }

        public User User
        {
            get
            {
                return RawUser;
            }
        }

        private Chat RawChat = null;
        private User RawUser = null;

        public ClientChat(Chat chat)
        {
            RawChat = chat;
        }

        /// <summary>
        /// GetChats passes the result of a GetUser request here, which is null when that request
        /// timed out or returned an error.
        /// </summary>
        internal void SetUser(User user)
        {
            RawUser = user;
        }
    }

    /// <summary>
    /// A received or sent message bundled with its sender, recipient and chat, as ClassClient built
    /// them. From and Title fall back on each other, so a message always has some name when either
    /// part is known.
    /// </summary>
    public class ClientMessage
    {
        private Message RawMessage = null;
        private User RawFrom = null;
        private User RawTo = null;
        private Chat RawChat = null;

        public ClientMessage(Message raw, User from, User to, Chat chat)
        {
            RawMessage = raw;
            RawFrom = from;
            RawTo = to;
            RawChat = chat;
        }

        /// <summary>
        /// Joins the non-empty parts with " : " separators, so missing parts leave no empty gaps.
        /// For id 42, chat title "Ops", sender "Alpha", no recipient and text "hi", the result is
        /// "42 - &lt;day.month.year time&gt; - Ops : Alpha : hi", with "File : " inserted before
        /// the text for media messages.
        /// </summary>
        public override string ToString()
        {
            StringBuilder msg = new StringBuilder();

            msg.Append(string.Format("{0} - {1:dd.MM.yyyy HH:mm:ss} - ", Id, Date));

            string value = Title;
            if (value.Length > 0) msg.Append(value + " : ");

            value = From;
            if (value.Length > 0) msg.Append(value + " : ");

            value = To;
            if (value.Length > 0) msg.Append(value + " : ");

            if (IsFile) msg.Append("File : ");

            value = Text;
            if (value.Length > 0) msg.Append(value ?? "");

            return msg.ToString();
        }

        public long Id
        {
            get
            {
                return RawMessage.Id;
            }
        }

        public long ChatId
        {
            get
            {
                return (RawChat?.Id ?? 0);
            }
        }

        public long ThreadId
        {
            get
            {
                return (RawMessage?.MessageThreadId ?? 0);
            }
        }

        public DateTime Date
        {
            get
            {
                return RawMessage.ToDate();
            }
        }

        /// <summary>
        /// Prefers the sending user's title. Messages whose sender is not a user, such as channel
        /// posts, get no user from OnUpdateNewMessage and so show the chat's title instead.
        /// </summary>
        public string From
        {
            get
            {
                string value = "";

                if (RawFrom != null) value = RawFrom.GetTitle();
                if ((value.Length == 0) && (RawChat != null)) value = RawChat.GetTitle();

                return value;
            }
        }

        public long FromId
        {
            get
            {
                long value = 0;

                if (RawFrom != null) value = RawFrom.GetId();
                // A zero id counts as missing here, the same way an empty title does in From.
                if ((value == 0) && (RawChat != null)) value = RawChat.GetId();

                return value;
            }
        }

        public string To
        {
            get
            {
                return RawTo?.GetTitle() ?? "";
            }
        }

        public long ToId
        {
            get
            {
                return RawTo?.GetId() ?? 0;
            }
        }

        /// <summary>
        /// The reverse order of From: chat title first, then the sender's title, which for a
        /// private chat is usually the same person.
        /// </summary>
        public string Title
        {
            get
            {
                string value = "";

                if (RawChat != null) value = RawChat.GetTitle();
                if ((value.Length == 0) && (RawFrom != null)) value = RawFrom.GetTitle();

                return value;
            }
        }

        public string Text
        {
            get
            {
                return GetText();
            }
        }

        /// <summary>
        /// Plain text messages return their text. The six media kinds return their caption. Any
        /// other content, or any exception while reading, yields an empty string rather than an
        /// error.
        /// </summary>
        private string GetText()
        {
            try
            {
                if (IsText) return (RawMessage.Content as MessageText)?.Text?.Text ?? "";

                if (IsDocument) return (RawMessage.Content as MessageDocument)?.Caption.Text ?? "";
                if (IsPhoto) return (RawMessage.Content as MessagePhoto)?.Caption.Text ?? "";
                if (IsVideo) return (RawMessage.Content as MessageVideo)?.Caption.Text ?? "";
                if (IsAnimation) return (RawMessage.Content as MessageAnimation)?.Caption.Text ?? "";
                if (IsAudio) return (RawMessage.Content as MessageAudio)?.Caption.Text ?? "";
                if (IsVoice) return (RawMessage.Content as MessageVoiceNote)?.Caption.Text ?? "";
            }
            catch
            {

            }

            return "";
        }

        public string Type
        {
            get
            {
                // Only the six media kinds count as "File". Any other content, for example a
                // sticker, reports "Text" even though Text returns nothing for it.
                return IsFile ? "File" : "Text";
            }
        }

        public bool IsVoice
        {
            get
            {
                return (RawMessage.Content is MessageVoiceNote);
            }
        }

        public bool IsText
        {
            get
            {
                return (RawMessage.Content is MessageText);
            }
        }

        public bool IsDocument
        {
            get
            {
                return (RawMessage.Content is MessageDocument);
            }
        }

        public bool IsPhoto
        {
            get
            {
                return (RawMessage.Content is MessagePhoto);
            }
        }

        public bool IsVideo
        {
            get
            {
                return (RawMessage.Content is MessageVideo);
            }
        }

        public bool IsAudio
        {
            get
            {
                return (RawMessage.Content is MessageAudio);
            }
        }

        public bool IsAnimation
        {
            get
            {
                return (RawMessage.Content is MessageAnimation);
            }
        }

        public bool IsFile
        {
            get
            {
                // Matches exactly the kinds that DownloadFile knows how to fetch.
                return (IsDocument || IsVoice || IsAudio || IsPhoto || IsVideo || IsAnimation);
            }
        }

        /// <summary>
        /// Each Get* helper returns null when the content is of another kind. DownloadFile chains
        /// them with ?? so that the first one that matches supplies the file.
        /// </summary>
        internal Document GetDocument()
        {
            MessageDocument message = RawMessage.Content as MessageDocument;
            if (message != null)
            {
                Document document = message.Document;
                if (document != null) return document;
            }

            return null;
        }

        internal Photo GetPhoto()
        {
            MessagePhoto message = RawMessage.Content as MessagePhoto;
            if (message != null)
            {
                Photo photo = message.Photo;
                if (photo != null) return photo;
            }

            return null;
        }

        internal Video GetVideo()
        {
            MessageVideo message = RawMessage.Content as MessageVideo;
            if (message != null)
            {
                Video video = message.Video;
                if (video != null) return video;
            }

            return null;
        }

        internal Audio GetAudio()
        {
            MessageAudio message = RawMessage.Content as MessageAudio;
            if (message != null)
            {
                Audio audio = message.Audio;
                if (audio != null) return audio;
            }

            return null;
        }

        internal VoiceNote GetVoice()
        {
            MessageVoiceNote message = RawMessage.Content as MessageVoiceNote;
            if (message != null)
            {
                VoiceNote voice = message.VoiceNote;
                if (voice != null) return voice;
            }

            return null;
        }

        internal Animation GetAnimation()
        {
            MessageAnimation message = this.RawMessage.Content as MessageAnimation;
            if (message != null)
            {
                Animation animation = message.Animation;
                if (animation != null) return animation;
            }

            return null;
        }
    }

    /// <summary>
    /// A destination resolved by ClassClient.GetCacheItem. Value holds the text that was searched
    /// for, and the item holds a user, a chat, or a user whose private chat is opened on demand.
    /// </summary>
    public class CacheItem
    {
        private readonly ClassClient _client = null;

        public User User
        {
            get
            {
                return _user;
            }
        }

        public Chat Chat
        {
            get
            {
                return GetChat();
            }
        }

        /// <summary>
        /// An item found as a user has no chat yet. The first read sends CreatePrivateChat and
        /// keeps the answer. An error answer or a timeout returns null and stores nothing, so the
        /// next read asks again.
        /// </summary>
        private Chat GetChat()
        {
            if (_chat != null) return _chat;
            if (_user == null) return null;

            BaseObject ret = _client.SendWaiter(new CreatePrivateChat(_user.Id, true));
            if (ret == null) return null;
            Chat chat = ret as Chat;
            if (chat != null)
            {
                _chat = chat;
                return _chat;
            }

            return null;
            
        }

        private User _user = null;
        private Chat _chat = null;

        /// <summary>
        /// The trimmed destination text. GetCacheItem compares it by exact, case-sensitive
        /// equality.
        /// </summary>
        public string Value = "";

        /// <summary>
        /// Keeps whichever of User or Chat the object turns out to be; any other type leaves both
        /// empty, and Chat then returns null.
        /// </summary>
        public CacheItem(ClassClient client, string value, BaseObject obj)
        {
            _client = client;

            Value = value;

            User u = obj as User;
            if (u != null) _user = u;

            Chat c = obj as Chat;
            if (c != null) _chat = c;
        }
        
        public CacheItem(ClassClient client, string value, User obj)
        {
            _client = client;

            Value = value;
            _user = obj;
        }

        public CacheItem(ClassClient client, string value, Chat obj)
        {
            _client = client;

            Value = value;
            _chat = obj;
        }
    }
    /// <summary>
    /// Works with Telegram as a user account through TDLib: signs in with FormUserAuthorized,
    /// queues incoming messages, lists chats, sends text and files, and downloads files. Public
    /// calls catch their own errors and return a TLResult instead of throwing.
    /// </summary>
    public class ClassClient
    {
        /// <summary>
        /// The application credentials TDLib needs; the host sets them before connecting.
        /// </summary>
        public int ApiId { get; set; } = 0;
        public string ApiHash { get; set; } = "";
        /// <summary>
        /// Seconds. It bounds every SendWaiter call and the wait in CloseConnection, and it is
        /// passed to the sign-in dialogs.
        /// </summary>
        public int Timeout { get; set; } = 15;

        /// <summary>
        /// Only the Ready state counts. Pending sign-in steps, Closed, and the null state before
        /// any update all report false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return (AuthorizationState is AuthorizationStateReady);
            }
        }

        /// <summary>
        /// Null before CreateConnection and again after CloseConnection. Calls that send requests
        /// need it set.
        /// </summary>
        private Client Client = null;
        private string RootPath = null;
        private string DatabasePath = null;
        /// <summary>
        /// This account as GetMe returned it after sign-in. It is the recipient of incoming private
        /// messages and the sender of messages from SendText. It stays null if GetMe timed out.
        /// </summary>
        private User Me = null;
        /// <summary>
        /// The last non-null state from updates. OnAuthorizationStateUpdated falls back to it when
        /// a request fails.
        /// </summary>
        private AuthorizationState AuthorizationState = null;
        /// <summary>
        /// Set on Ready, on Closed, or when the sign-in is cancelled. CreateConnection blocks on it
        /// and then checks IsConnected to tell these cases apart.
        /// </summary>
        private readonly ManualResetEvent AuthorizationDone = new ManualResetEvent(false);
        private readonly ManualResetEvent ClosedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Filled only by UpdateNewChat updates, with one entry per chat id.
        /// </summary>
        private SynchronizedCollection<Chat> Chats = new SynchronizedCollection<Chat>();
        private SynchronizedCollection<ClientMessage> ReceivedMessages = new SynchronizedCollection<ClientMessage>();
        /// <summary>
        /// Grows with every successful destination lookup and is never cleared.
        /// </summary>
        private SynchronizedCollection<CacheItem> Cache = new SynchronizedCollection<CacheItem>();

        public ClassClient()
        {
            RootPath = ClassBot.CreateWorkingPath("telegram_client.log");
            Logger.Log("------------------");
        }

        /// <summary>
        /// Signs in with the session kept in the working folder, asking for phone, code and
        /// password through the dialog as TDLib needs them. A timeout of 1 or less keeps the
        /// current value. A failed or cancelled sign-in closes the client and returns an error.
        /// </summary>
        public TLResult CreateConnection(string session, int timeout)
        {
            try
            {
                if (timeout > 1)
                    Timeout = timeout;

                DatabasePath = Path.Combine(RootPath, session);
                // Clearing the state and resetting the event lets a second CreateConnection start
                // fresh, instead of seeing a Ready state or a signalled event left from an earlier
                // session.
                AuthorizationState = null;
                AuthorizationDone.Reset();

                Client = Client.Create(new UpdateHandler(this));
                // The sign-in dialogs open on this thread, so it must be STA.
                var thread = new Thread(() => Client.Run()) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                // This wait has no timeout of its own. It ends only through Ready, Closed or a
                // cancel.
                AuthorizationDone.WaitOne();
                if (!IsConnected)
                {
                    CloseConnection();
                    return TLResult.Error("Authorization failed or cancelled");
                }

                Me = SendWaiter(new GetMe()) as User;
                // Asks for up to 100 chats of the main list. Only the wait matters here; the
                // answer is not read, and the chats themselves reach Chats through UpdateNewChat
                // updates.
                SendWaiter(new LoadChats(new ChatListMain(), 100));
                return TLResult.Success();
            }
            catch (Exception ex)
            {
                return TLResult.InternalError(ex.GetMessage());
            }
        }

        /// <summary>
        /// Sends Close and waits up to Timeout for the Closed state.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                if (Client == null)
                    return;

                // Resetting before sending keeps a Closed signal from an earlier session from
                // ending this wait at once.
                ClosedEvent.Reset();
                Client.Send(new Close(), null);
                ClosedEvent.WaitOne(TimeSpan.FromSeconds(Timeout));
                // Cleared even when the wait timed out, so later calls act as if no client exists.
                Client = null;
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Runs on the client's thread. A null state, from a failed request, repeats the step of
        /// the last known state. A dialog closed without OK ends the sign-in as cancelled.
        /// </summary>
        internal void OnAuthorizationStateUpdated(AuthorizationState state)
        {
            try
            {
                // A null state comes from AuthorizationRequestHandler after an error. Reusing the
                // last state shows the same step again, so a wrong code brings the code dialog
                // back.
                if (state == null)
                    state = AuthorizationState;
                else
                    AuthorizationState = state;

                if (state is AuthorizationStateWaitTdlibParameters)
                {
                    Client.Send(new SetTdlibParameters
                    {
                        DatabaseDirectory = DatabasePath,
                        FilesDirectory = Path.Combine(DatabasePath, "files"),
                        UseFileDatabase = true,
                        UseChatInfoDatabase = true,
                        UseMessageDatabase = true,
                        UseSecretChats = false,
                        ApiId = ApiId,
                        ApiHash = ApiHash,
                        SystemLanguageCode = "en",
                        DeviceModel = "Desktop",
                        SystemVersion = Environment.OSVersion.ToString(),
                        ApplicationVersion = "1.0",
                    }, new AuthorizationRequestHandler(this));
                }
                else if (state is AuthorizationStateWaitPhoneNumber)
                {
                    AskAndSend(form => form.ShowDialogPhone(Timeout), form => new SetAuthenticationPhoneNumber(form.user_phone));
                }
                else if (state is AuthorizationStateWaitCode)
                {
                    AskAndSend(form => form.ShowDialogCode(Timeout), form => new CheckAuthenticationCode(form.auth_code));
                }
                else if (state is AuthorizationStateWaitPassword)
                {
                    AskAndSend(form => form.ShowDialogPassword(Timeout), form => new CheckAuthenticationPassword(form.auth_password));
                }
                else if (state is AuthorizationStateReady)
                {
                    AuthorizationDone.Set();
                }
                else if (state is AuthorizationStateClosed)
                {
                    // Both events are set, so a CreateConnection still waiting for sign-in wakes
                    // up too. It then finds IsConnected false.
                    AuthorizationDone.Set();
                    ClosedEvent.Set();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                // Cancelling here stops CreateConnection from waiting forever when a step throws.
                CancelAuthorization();
            }
        }

        /// <summary>
        /// Shows one sign-in step in a new dialog and sends what was typed; any other answer than OK
        /// cancels the sign-in.
        /// </summary>
        private void AskAndSend(Func<FormUserAuthorized, System.Windows.Forms.DialogResult> show, Func<FormUserAuthorized, Function> request)
        {
            using var form = new FormUserAuthorized();
            if (show(form) != System.Windows.Forms.DialogResult.OK)
                CancelAuthorization();
            else
                Client.Send(request(form), new AuthorizationRequestHandler(this));
        }

        private void CancelAuthorization()
        {
            Logger.Log("Authorization cancelled");
            // The state is not Ready at this point, so the waiting CreateConnection sees
            // IsConnected false, closes the client and returns an error.
            AuthorizationDone.Set();
        }

        /// <summary>
        /// Sends a request and waits up to Timeout for its answer; null when none came. Never call
        /// it on the client's own thread, which is the one that delivers the answer.
        /// </summary>
        internal BaseObject SendWaiter(Function function)
        {
            // Each call gets its own handler and event. An answer that arrives after the timeout
            // still sets that handler's event, but nobody waits on it any more and the answer is
            // dropped.
            var handler = new WaiterHandler();
            Client.Send(function, handler);
            if (handler.Event.WaitOne(TimeSpan.FromSeconds(Timeout)))
                return handler.Result;
            return null;
        }

        internal void OnUpdateNewChat(Chat chat)
        {
            // The whole scan-and-add runs under the lock. Each update comes on its own thread, so
            // two updates for the same id could otherwise both miss and add a duplicate.
            lock (Chats.SyncRoot)
            {
                for (int i = 0; i < Chats.Count; i++)
                {
                    if (Chats[i].Id == chat.Id)
                    {
                        Chats[i] = chat;
                        return;
                    }
                }
                Chats.Add(chat);
            }
        }

        /// <summary>
        /// The known chats; a private chat gets its user.
        /// </summary>
        public List<ClientChat> GetChats()
        {
            var list = new List<ClientChat>();
            try
            {
                // Iterates over a snapshot, so chats added meanwhile do not disturb the loop.
                // Every private chat costs one GetUser round trip, which can take up to Timeout
                // each.
                foreach (var chat in Chats.ToArray())
                {
                    var item = new ClientChat(chat);
                    if (chat.Type is ChatTypePrivate type)
                        item.SetUser(SendWaiter(new GetUser(type.UserId)) as User);
                    list.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return list;
        }

        /// <summary>
        /// Queues incoming messages with their sender, chat and, in a private chat, this account as
        /// the recipient. Outgoing messages are not queued.
        /// </summary>
        internal void OnUpdateNewMessage(Message message)
        {
            try
            {
                // Messages this account sent are left out, so the queue only holds what others
                // sent.
                if (message.IsOutgoing)
                    return;

                User from = null;
                if (message.SenderId is MessageSenderUser sender)
                    from = SendWaiter(new GetUser(sender.UserId)) as User;
                Chat chat = SendWaiter(new GetChat(message.ChatId)) as Chat;
                // The recipient is set only for private chats. Group and channel messages have no
                // single recipient.
                User to = (chat?.Type is ChatTypePrivate) ? Me : null;
                ReceivedMessages.Add(new ClientMessage(message, from, to, chat));
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Removes and returns the oldest queued message, or null when the queue is empty.
        /// </summary>
        public ClientMessage GetReceivedMessage()
        {
            return ClassBot.TakeOldest(ReceivedMessages);
        }

        /// <summary>
        /// Resolves a destination once and keeps it by its text: a chat id, a chat title, a user
        /// id, a user's "FirstName LastName", a username with or without '@', or a phone number.
        /// Null when nothing matches.
        /// </summary>
        private CacheItem GetCacheItem(string destination)
        {
            // A null destination becomes empty, which FindCacheItem rejects. Surrounding spaces
            // are dropped before both the cache check and the search.
            destination = (destination ?? "").Trim();
            foreach (var cached in Cache.ToArray())
            {
                // The match is exact, so "@Name" and "@name" become two entries even though both
                // resolve to the same public chat.
                if (cached.Value == destination)
                    return cached;
            }

            CacheItem item = FindCacheItem(destination);
            // Misses are not stored, so a failed destination is searched again on the next call.
            if (item != null)
                Cache.Add(item);
            return item;
        }

        /// <summary>
        /// Tries the kinds in a fixed order: numeric id, known chat or user titles, public
        /// username, then phone number. For "12345" it tries GetChat and then GetUser with that id.
        /// If both fail it goes on searching, so a chat titled "12345" is still found.
        /// </summary>
        private CacheItem FindCacheItem(string value)
        {
            if (value.Length == 0)
                return null;

            if (long.TryParse(value, out long id))
            {
                if (SendWaiter(new GetChat(id)) is Chat chat)
                    return new CacheItem(this, value, chat);
                if (SendWaiter(new GetUser(id)) is User user)
                    return new CacheItem(this, value, user);
            }

            // Titles are compared case-insensitively, and the first chat in list order wins. For
            // each private chat the user is fetched so that a person's name can also match.
            foreach (var chat in Chats.ToArray())
            {
                if (string.Equals(chat.GetTitle(), value, StringComparison.OrdinalIgnoreCase))
                    return new CacheItem(this, value, chat);
                if (chat.Type is ChatTypePrivate type && SendWaiter(new GetUser(type.UserId)) is User user
                    && string.Equals(user.GetTitle(), value, StringComparison.OrdinalIgnoreCase))
                    return new CacheItem(this, value, user);
            }

            // The leading '@' is removed, so "@name" and "name" find the same public chat.
            if (SendWaiter(new SearchPublicChat(value.TrimStart('@'))) is Chat named)
                return new CacheItem(this, value, named);

            string phone = ClassSystem.formatPhoneNumber(value);
            // An empty formatted phone number skips this search.
            if (phone.Length > 0 && SendWaiter(new SearchUserByPhoneNumber(phone)) is User owner)
                return new CacheItem(this, value, owner);

            return null;
        }

        public TLResult SendText(string destination, string text)
        {
            try
            {
                var item = GetCacheItem(destination);
                var chat = item?.Chat;
                if (chat == null)
                    return TLResult.Error($"Destination not found: {destination}");

                var ret = SendWaiter(new SendMessage
                {
                    ChatId = chat.Id,
                    InputMessageContent = new InputMessageText { Text = new FormattedText(text) },
                });
                // An accepted request comes back as a Message. An Error object or a timeout
                // becomes an error result carrying its text or "No answer".
                if (ret is Message message)
                    return TLResult.Success(new ClientMessage(message, Me, item.User, chat));
                return TLResult.Error(ret?.ToString() ?? "No answer");
            }
            catch (Exception ex)
            {
                return TLResult.InternalError(ex.GetMessage());
            }
        }

        /// <summary>
        /// Queues the upload of a local file as a document. A failure later on is only logged.
        /// </summary>
        public TLResult SendFile(string destination, string filename)
        {
            try
            {
                var chat = GetCacheItem(destination)?.Chat;
                if (chat == null)
                    return TLResult.Error($"Destination not found: {destination}");

                // Unlike SendText this does not wait for an answer. Success only means the request
                // was handed over, and a later error reaches SendMessageRequestHandler.
                Client.Send(new SendMessage
                {
                    ChatId = chat.Id,
                    InputMessageContent = new InputMessageDocument { Document = new InputFileLocal(filename) },
                }, new SendMessageRequestHandler(this));
                return TLResult.Success();
            }
            catch (Exception ex)
            {
                return TLResult.InternalError(ex.GetMessage());
            }
        }

        /// <summary>
        /// Downloads the file of a received message and copies it to the given path, replacing
        /// any file there.
        /// </summary>
        public TLResult DownloadFile(ClientMessage message, string filename)
        {
            try
            {
                // Takes the file of the first content kind that matches. For a photo it takes the
                // size with the most pixels, so between 90x90 and 800x600 it picks 800x600.
                Td.Api.File file = message.GetDocument()?.DocumentValue
                    ?? message.GetPhoto()?.Sizes?.OrderBy(s => s.Width * s.Height).LastOrDefault()?.Photo
                    ?? message.GetVideo()?.VideoValue
                    ?? message.GetAudio()?.AudioValue
                    ?? message.GetVoice()?.Voice
                    ?? message.GetAnimation()?.AnimationValue;
                if (file == null)
                    return TLResult.Error("The message has no file");

                // Asks for a synchronous download of the whole file at priority 1. The wait is
                // still limited by Timeout, so a download that takes longer ends with "No answer".
                var ret = SendWaiter(new Td.Api.DownloadFile(file.Id, 1, 0, 0, true));
                if (!(ret is Td.Api.File downloaded) || downloaded.Local?.IsDownloadingCompleted != true)
                    return TLResult.Error(ret?.ToString() ?? "No answer");

                // GetFullPath makes a bare file name resolve against the current directory, so its
                // parent folder can be created before the copy.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename)));
                System.IO.File.Copy(downloaded.Local.Path, filename, true);
                return TLResult.Success();
            }
            catch (Exception ex)
            {
                return TLResult.InternalError(ex.GetMessage());
            }
        }
    }
}
