using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;

using Telegram;
using Telegram.Td;
using Telegram.Td.Api;
using SimpleLogger;

namespace Telegram
{
    /// <summary>
    /// Wraps a chat. A user is attached later through SetUser, and only then does the chat count as
    /// private.
    /// </summary>
    public class ClientChat
    {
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

        /// <summary>
        /// Reads RawUser with no null check, so this throws on a non-private chat; check IsPrivate
        /// first.
        /// </summary>
        public string UserName
        {
            get
            {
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

        /// <summary>
        /// The user is never set here; private chats need a following SetUser call.
        /// </summary>
        public ClientChat(Chat chat)
        {
            RawChat = chat;
        }

        internal void SetUser(User user)
        {
            RawUser = user;
        }
    }

    /// <summary>
    /// Read-only view of a message with its sender, recipient and chat. Any of from, to and chat
    /// may be null; the raw message itself must not be.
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
        /// Builds "Id - dd.MM.yyyy HH:mm:ss - title : from : to : File : text", leaving out empty
        /// parts. For example "42 - 01.02.2023 10:05:00 - Group : Ann : File : report".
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
        /// Falls back to the chat title when there is no sender or its title is empty, so in a
        /// channel the sender shows as the channel.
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

        /// <summary>
        /// Same fallback as From: a zero sender id is replaced by the chat id.
        /// </summary>
        public long FromId
        {
            get
            {
                long value = 0;

                if (RawFrom != null) value = RawFrom.GetId();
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
        /// The reverse of From: the chat title comes first and the sender's title is the fallback,
        /// so a private chat with no chat title still gets a name.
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
        /// Text for plain messages, the caption for media types. Anything else, or any exception
        /// (for example a null Caption), yields "".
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

        /// <summary>
        /// Covers exactly the six media types that have a getter below. Stickers and other content
        /// count as text.
        /// </summary>
        public bool IsFile
        {
            get
            {
                return (IsDocument || IsVoice || IsAudio || IsPhoto || IsVideo || IsAnimation);
            }
        }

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
    /// Cache entry for a lookup key (Value) holding a user, a chat, or both. The chat for a user is
    /// created lazily.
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
        /// For a cached user with no chat, creates the private chat once and keeps it. A failure or
        /// a non-Chat reply returns null without caching, so the next access tries again. This call
        /// blocks until the client answers.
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

        public string Value = "";

        /// <summary>
        /// An obj that is neither User nor Chat leaves both unset, so Chat is always null for such
        /// an entry.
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
}
