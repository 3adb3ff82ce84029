/*
 * Wraps a Telegram.Bot Message, or a CallbackQuery together with the message it is attached to,
 * and exposes read-only views of its chat, sender, text, type and attached file. Every getter
 * except IsCallback, CallbackData and Callback reads the wrapped Message, so they need it to be
 * non-null.
 */
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;

namespace Telegram
{
    public class BotMessage
    {
        private Message RawMessage = null;
        private CallbackQuery RawCallback = null;

        public BotMessage(Message raw) { RawMessage = raw; }
        /// <summary>
        /// For a callback, the message getters describe the message the query came with, while
        /// IsCallback, CallbackData and Callback describe the query itself.
        /// </summary>
        public BotMessage(CallbackQuery callbackQuery) { RawCallback = callbackQuery; RawMessage = callbackQuery.Message; }
        
        public long ChatId { 
            get {
                return RawMessage.Chat.Id;
            } 
        }

        public string From {
            get {
                // A Telegram user may have no username, so this can be null; BotChat.Create turns
                // that into an empty string.
                return RawMessage.From.Username;
            }
        }

        public string FromId {
            get {
                return RawMessage.From.Id.ToString();
            }
        }

        public string FromLastName
        {
            get
            {
                return RawMessage.From.LastName;
            }
        }

        public string FromFirstName
        {
            get
            {
                return RawMessage.From.FirstName;
            }
        }

        public int Id {
            get {
                return RawMessage.MessageId;
            }
        }

        public BotMessage ReplyToMessage { 
            get { 
                // Builds a new wrapper on each read, and the reply is always wrapped as a plain
                // message, never as a callback.
                return RawMessage.ReplyToMessage != null ? new BotMessage(RawMessage.ReplyToMessage) : null; 
            } 
        }

        public bool IsReplyToMessage {
            get {
                return RawMessage.ReplyToMessage != null;
            }
        }

        public string Text {
            get {
                return RawMessage.Text ?? "";
            }
        }

        public string Type {
            get {
                return RawMessage.Type.ToString();
            }
        }

        public bool IsDocument { 
            get {
                return RawMessage.Type == MessageType.Document;
            } 
        }

        public bool IsPhoto { 
            get {
                return RawMessage.Type == MessageType.Photo;
            }
        }

        public bool IsVoice { 
            get {
                return RawMessage.Type == MessageType.Voice;
            }
        }

        public bool IsFile { 
            get {
                // Only documents, photos and voice notes count as files; any other message type
                // gives false here and an empty FileId.
                return IsDocument || IsPhoto || IsVoice;
            }
        }
        public bool IsCallback { 
            get {
                return RawCallback != null;
            }
        }        
        public string CallbackData {
            get {
                return RawCallback?.Data;
            }
        }

        public Message Raw {
            get {
                return RawMessage;
            }
        }

        public CallbackQuery Callback {
            get {
                return RawCallback;
            }
        }

        /// <summary>
        /// Returns an empty string rather than null when the message has no file or its file object
        /// is missing.
        /// </summary>
        public string FileId {
            get {
                if (IsDocument) return RawMessage.Document?.FileId ?? "";
                else if (IsVoice) return RawMessage.Voice?.FileId ?? "";
                else if (IsPhoto) return GetFileIdPhoto();
                else return "";
            }
        }

        /// <summary>
        /// Telegram sends a photo as several sizes; this keeps the FileId with the largest
        /// FileSize. Entries without a size are skipped and ties keep the earlier one, so sizes
        /// 100, none, 300, 300 pick the first 300; if no entry has a size, the result is empty.
        /// </summary>
        private string GetFileIdPhoto() {
            if (RawMessage.Photo == null) return "";
            string id = "";
            long size = 0;
            foreach(var p in RawMessage.Photo) {
                if (!p.FileSize.HasValue) continue;
                if (p.FileSize.Value > size) {
                    size = p.FileSize.Value;
                    id = p.FileId;
                }
            }
            return id;
        }

        /// <summary>
        /// Only documents carry a file name here; photos and voice notes give an empty string.
        /// </summary>
        public string FileName {
            get {
                if (IsDocument) return RawMessage.Document?.FileName ?? "";
                else return "";
            }
        }

        public override string ToString()
        {
            return $"ChatId:{ChatId}; Id:{Id}; Type:{Type}; Text:{Text}; IsFile:{IsFile}; IsCallback:{IsCallback}";
        }
    }
}
