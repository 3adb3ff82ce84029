// Stand-in for the Telegram.Td.Api types of TDLib's .NET binding: only the objects, functions and
// fields this project uses, named as in TDLib's td_api.tl (PascalCase, a field named like its own
// class with the suffix Value).
namespace Telegram.Td.Api
{
    public abstract class BaseObject
    {
        /// <summary>
        /// Gives only the class name in this stub, while TDLib's binding prints the object with
        /// every field. Any error text built from a function therefore shows just its type name.
        /// </summary>
        public override string ToString() => GetType().Name;
    }

    public abstract class Function : BaseObject { }

    public class Error : BaseObject
    {
        public int Code;
        public string Message;
        public Error() { }
        public Error(int code, string message) { Code = code; Message = message; }
        /// <summary>
        /// Prints the code and message in this stub's own short format, not as TDLib's full dump of
        /// the object.
        /// </summary>
        public override string ToString() => $"Error {Code}: {Message}";
    }

    public class Ok : BaseObject { }

    public abstract class AuthorizationState : BaseObject { }
    public class AuthorizationStateWaitTdlibParameters : AuthorizationState { }
    public class AuthorizationStateWaitPhoneNumber : AuthorizationState { }
    public class AuthorizationStateWaitCode : AuthorizationState { }
    public class AuthorizationStateWaitPassword : AuthorizationState { }
    public class AuthorizationStateReady : AuthorizationState { }
    public class AuthorizationStateClosing : AuthorizationState { }
    public class AuthorizationStateClosed : AuthorizationState { }

    public abstract class Update : BaseObject { }
    public class UpdateAuthorizationState : Update
    {
        public AuthorizationState AuthorizationState;
        public UpdateAuthorizationState(AuthorizationState authorizationState) { AuthorizationState = authorizationState; }
    }
    public class UpdateNewMessage : Update
    {
        public Message Message;
        public UpdateNewMessage(Message message) { Message = message; }
    }
    public class UpdateNewChat : Update
    {
        public Chat Chat;
        public UpdateNewChat(Chat chat) { Chat = chat; }
    }

    public class SetTdlibParameters : Function
    {
        public bool UseTestDc;
        public string DatabaseDirectory;
        public string FilesDirectory;
        public bool UseFileDatabase;
        public bool UseChatInfoDatabase;
        public bool UseMessageDatabase;
        public bool UseSecretChats;
        public int ApiId;
        public string ApiHash;
        public string SystemLanguageCode;
        public string DeviceModel;
        public string SystemVersion;
        public string ApplicationVersion;
    }
    public class SetAuthenticationPhoneNumber : Function
    {
        public string PhoneNumber;
        public SetAuthenticationPhoneNumber(string phoneNumber) { PhoneNumber = phoneNumber; }
    }
    public class CheckAuthenticationCode : Function
    {
        public string Code;
        public CheckAuthenticationCode(string code) { Code = code; }
    }
    public class CheckAuthenticationPassword : Function
    {
        public string Password;
        public CheckAuthenticationPassword(string password) { Password = password; }
    }
    public class Close : Function { }
    public class GetMe : Function { }
    public class GetUser : Function
    {
        public long UserId;
        public GetUser(long userId) { UserId = userId; }
    }
    public class GetChat : Function
    {
        public long ChatId;
        public GetChat(long chatId) { ChatId = chatId; }
    }
    public class SearchPublicChat : Function
    {
        public string Username;
        public SearchPublicChat(string username) { Username = username; }
    }
    public class SearchUserByPhoneNumber : Function
    {
        public string PhoneNumber;
        public SearchUserByPhoneNumber(string phoneNumber) { PhoneNumber = phoneNumber; }
    }
    public class CreatePrivateChat : Function
    {
        public long UserId;
        public bool Force;
        public CreatePrivateChat(long userId, bool force) { UserId = userId; Force = force; }
    }
    public abstract class ChatList : BaseObject { }
    public class ChatListMain : ChatList { }
    public class LoadChats : Function
    {
        public ChatList ChatList;
        public int Limit;
        public LoadChats(ChatList chatList, int limit) { ChatList = chatList; Limit = limit; }
    }
    public class SendMessage : Function
    {
        public long ChatId;
        public long MessageThreadId;
        public InputMessageContent InputMessageContent;
    }
    public class DownloadFile : Function
    {
        public int FileId;
        public int Priority;
        public long Offset;
        public long Limit;
        public bool Synchronous;
        public DownloadFile(int fileId, int priority, long offset, long limit, bool synchronous)
        {
            FileId = fileId; Priority = priority; Offset = offset; Limit = limit; Synchronous = synchronous;
        }
    }

    public class Usernames : BaseObject
    {
        public string[] ActiveUsernames;
        public string[] DisabledUsernames;
        public string EditableUsername;
    }
    public class User : BaseObject
    {
        public long Id;
        public string FirstName;
        public string LastName;
        public Usernames Usernames;
        public string PhoneNumber;
    }

    public abstract class ChatType : BaseObject { }
    public class ChatTypePrivate : ChatType
    {
        public long UserId;
        public ChatTypePrivate(long userId) { UserId = userId; }
    }
    public class ChatTypeBasicGroup : ChatType
    {
        public long BasicGroupId;
        public ChatTypeBasicGroup(long basicGroupId) { BasicGroupId = basicGroupId; }
    }
    public class Chat : BaseObject
    {
        public long Id;
        public ChatType Type;
        public string Title;
    }

    public abstract class MessageSender : BaseObject { }
    public class MessageSenderUser : MessageSender
    {
        public long UserId;
        public MessageSenderUser(long userId) { UserId = userId; }
    }
    public class MessageSenderChat : MessageSender
    {
        public long ChatId;
        public MessageSenderChat(long chatId) { ChatId = chatId; }
    }
    public class Message : BaseObject
    {
        public long Id;
        public MessageSender SenderId;
        public long ChatId;
        public bool IsOutgoing;
        public int Date;
        public long MessageThreadId;
        public MessageContent Content;
    }

    public class FormattedText : BaseObject
    {
        public string Text;
        public FormattedText(string text) { Text = text; }
    }
    public abstract class MessageContent : BaseObject { }
    public class MessageText : MessageContent { public FormattedText Text; }
    public class MessageDocument : MessageContent { public Document Document; public FormattedText Caption; }
    public class MessagePhoto : MessageContent { public Photo Photo; public FormattedText Caption; }
    public class MessageVideo : MessageContent { public Video Video; public FormattedText Caption; }
    public class MessageAudio : MessageContent { public Audio Audio; public FormattedText Caption; }
    public class MessageVoiceNote : MessageContent { public VoiceNote VoiceNote; public FormattedText Caption; }
    public class MessageAnimation : MessageContent { public Animation Animation; public FormattedText Caption; }

    public class LocalFile : BaseObject
    {
        public string Path;
        public bool IsDownloadingCompleted;
    }
    public class File : BaseObject
    {
        public int Id;
        public long Size;
        public LocalFile Local;
    }
    public class Document : BaseObject { public string FileName; public File DocumentValue; }
    public class PhotoSize : BaseObject { public int Width; public int Height; public File Photo; }
    public class Photo : BaseObject { public PhotoSize[] Sizes; }
    public class Video : BaseObject { public string FileName; public File VideoValue; }
    public class Audio : BaseObject { public string FileName; public File AudioValue; }
    public class VoiceNote : BaseObject { public File Voice; }
    public class Animation : BaseObject { public string FileName; public File AnimationValue; }

    public abstract class InputFile : BaseObject { }
    public class InputFileLocal : InputFile
    {
        public string Path;
        public InputFileLocal(string path) { Path = path; }
    }
    public abstract class InputMessageContent : BaseObject { }
    public class InputMessageText : InputMessageContent
    {
        public FormattedText Text;
    }
    public class InputMessageDocument : InputMessageContent
    {
        public InputFile Document;
        public FormattedText Caption;
    }
}
