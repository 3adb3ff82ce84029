/*
 * Wraps a Telegram bot client so that callers can work synchronously. CreateConnection builds the
 * client, through an HTTP proxy when one is configured, checks the token and starts long polling;
 * after that, the send, edit and download calls block on the library's async requests. Incoming
 * messages and button presses arrive on the polling side through HandleUpdateAsync, which records
 * each chat in a known-chats list and queues the item for GetReceivedMessage to take one at a
 * time, oldest first. The known-chats list maps usernames to numeric ids, so send and edit calls
 * can accept an id, a username or an @name, and the list is saved to a per-bot file in the temp
 * folder whenever it grows or is replaced. Each send or edit runs in a loop that rebuilds the
 * whole request after a failure, asks ClassSystem.CheckForRetry whether to try again, and
 * otherwise reports the exception message in a TLResult rather than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using SimpleLogger;

#pragma warning disable CS8625
#pragma warning disable 1998
#pragma warning disable CS8073
#pragma warning disable CS0168
#pragma warning disable CS8321

namespace Telegram
{
    /// <summary>
    /// One instance holds one bot connection at a time; calling CreateConnection again stops the
    /// earlier polling and replaces the client.
    /// </summary>
    public class ClassBot
    {
        public string Username
        {
            // Falls back to "Unknown" until GetMe has filled BotUser, and also when the bot
            // account has no username.
            get => BotUser?.Username ?? "Unknown";
        }
        /// <summary>
        /// Set only by a successful GetMe in CreateConnection; CloseConnection does not clear it,
        /// so it keeps the last bot's data.
        /// </summary>
        public User BotUser { get; private set; }
        /// <summary>
        /// Read by every send call (text, buttons, contact, file, photo, voice, video) but not by
        /// the edit calls.
        /// </summary>
        public bool DisableNotification { get; set; } = false;
        /// <summary>
        /// Passed as the link preview setting to SendText, SendButton, EditText and EditButton.
        /// </summary>
        public bool DisableWebPagePreview { get; set; } = false;
        /// <summary>
        /// Turns on HTML parse mode for text and captions in the send calls, EditText and
        /// EditButton; EditCaption always passes the default parse mode and SendContact has no text
        /// to format.
        /// </summary>
        public bool IsFormattingHtml { get; set; } = false;
        public Chat PrivateChat { get; set; }
        public Chat ChannelChat { get; set; }

        /// <summary>
        /// Null before the first successful CreateConnection, after a failed one and after
        /// CloseConnection. The request methods use it without a check, so calling them then throws
        /// inside their try and ends in the retry check or an error result.
        /// </summary>
        private TelegramBotClient Client { get; set; } = null;
        /// <summary>
        /// Incoming updates are appended by the polling thread and taken by GetReceivedMessage on
        /// the caller's thread, so both lists use a synchronized collection. It locks each single
        /// call only, so a walk through ListChats holds its SyncRoot.
        /// </summary>
        private SynchronizedCollection<BotMessage> ReceivedMessages { get; set; } = new SynchronizedCollection<BotMessage>();
        /// <summary>
        /// Chats the bot knows about; AddBotChat adds a chat only when its id is new, LoadListChats
        /// and SetListChats replace the whole content, and SaveListChats writes it to disk.
        /// </summary>
        private SynchronizedCollection<BotChat> ListChats { get; set; } = new SynchronizedCollection<BotChat>();

        /// <summary>
        /// Seconds; stays 15 until CreateConnection receives a value above 1 or the Timeout
        /// property is set.
        /// </summary>
        private int _Timeout = 15;
        /// <summary>
        /// Before connecting it sets the value CreateConnection will use. Once the client has sent a
        /// request, its HTTP client refuses a change; that error is ignored, and the live connection
        /// keeps its timeout.
        /// </summary>
        public int Timeout
        {
            get => _Timeout;
            set
            {
                _Timeout = value;
                try
                {
                    if (Client != null)
                    {
                        Client.Timeout = TimeSpan.FromSeconds(_Timeout);
                    }
                }
                catch
                {
                    // Ignore
                }
            }
        }

        private int _NumberAttempts = 0;
        /// <summary>
        /// Retry budget copied at the start of each request, with negative values raised to 0
        /// there; a change made while a request is running does not reach its loop.
        /// </summary>
        public int NumberAttempts
        {
            get => _NumberAttempts;
            set
            {
                _NumberAttempts = value;
            }
        }

        private string RootPath = null;
        /// <summary>
        /// Cancelling it stops the polling loop started by StartReceiving; each connection gets a
        /// new one, and CreateConnection cancels the previous one first.
        /// </summary>
        private System.Threading.CancellationTokenSource CTS = null;
        /// <summary>
        /// Supplies the proxy settings that CreateConnection looks up for the Telegram address.
        /// </summary>
        private ClassProxy cProxy = null;

        public ClassBot()
        {
            RootPath = CreateWorkingPath("telegram_bot.log");
            cProxy = new ClassProxy();
            // The separator line marks where this instance's entries begin in the shared log.
            Logger.Log("------------------");
        }

        /// <summary>
        /// Makes sure the working folder exists and adds a log file there to the shared logger.
        /// ClassClient works in the same folder.
        /// </summary>
        internal static string CreateWorkingPath(string logFileName)
        {
            // Set working path.
            var RootPath = Path.Combine
            (
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Sherpa RPA Data",
                "Telegram"
            );

            // Make sure the path exists.
            Directory.CreateDirectory(RootPath);

            // Initialize logger
            Logger.LoggerHandlerManager.AddHandler
            (
                new SimpleLogger.Logging.Handlers.FileLoggerHandler
                (
                    new SimpleLogger.Logging.Formatters.SimpleLoggerFormatter(),
                    logFileName,
                    RootPath,
                    3,
                    10000000
                )
            );
            return RootPath;
        }

        /// <summary>
        /// No request is made here: BotId is read from the client, so true means a client exists,
        /// not that the server answered. It turns false after CloseConnection or a failed
        /// CreateConnection, both of which clear Client.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (Client == null)
                    return false;
                else
                    return Client.BotId > 0;
            }
        }

        /// <summary>
        /// Returns Success once the token has passed GetMe and polling has started. Any exception
        /// along the way clears Client and returns InternalError with the exception's message. A
        /// timeout of 0 or 1 keeps the earlier value, so CreateConnection(token, 0) on a new
        /// instance still uses 15 seconds.
        /// </summary>
        public TLResult CreateConnection(string botToken, int timeout)
        {
            try
            {
                // A connection made before without CloseConnection stops polling first.
                CTS?.Cancel();
                if (timeout > 1)
                    _Timeout = timeout;

                // ServicePointManager settings apply to the whole process, so these lines also
                // affect every other HTTP use in it.
                if (System.Net.ServicePointManager.SecurityProtocol != System.Net.SecurityProtocolType.Tls12)
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                if (System.Net.ServicePointManager.Expect100Continue != true)
                    System.Net.ServicePointManager.Expect100Continue = true;

                // Proxy check.
                System.Net.Http.HttpClient httpClient = null;
                // Only an HTTP proxy is applied. For any other kind, or none, httpClient stays
                // null and TelegramBotClient uses its own default client.
                var proxy = cProxy.GetWebProxy("https://core.telegram.org");
                if (proxy != null)
                {
                    Logger.Log($"Proxy set: {proxy}");
                    if (proxy.IsHTTP)
                    {
                        var p = new System.Net.WebProxy(proxy.Address, proxy.Port);
                        // Credentials are attached only when the proxy settings ask for
                        // authentication.
                        if (proxy.Authentication)
                        {
                            p.Credentials = new System.Net.NetworkCredential(proxy.Username, proxy.Password);
                        }
                        httpClient = new System.Net.Http.HttpClient(new HttpClientHandler()
                        {
                            Proxy = p,
                            UseProxy = true,
                        });
                    }
                }
                else
                {
                    Logger.Log($"Proxy not set");
                }

                Client = new TelegramBotClient(botToken, httpClient);
                // Chats are loaded before the token is checked by GetMe. The data file path
                // uses the client's bot id, which comes from the token.
                LoadListChats();
                Client.Timeout = TimeSpan.FromSeconds(_Timeout);

                // GetMe is the first real request, so a wrong token or an unreachable server
                // throws here and sends control to the catch.
                BotUser = Client.GetMe().GetAwaiter().GetResult();

                // Telegram does not serve getUpdates while a webhook is set, so the webhook is
                // removed before long polling starts.
                Client.DeleteWebhook().GetAwaiter().GetResult();

                CTS = new System.Threading.CancellationTokenSource();

                // An empty AllowedUpdates list asks Telegram for its default update types;
                // HandleUpdateAsync then keeps only messages and callback queries.
                var receiverOptions = new ReceiverOptions()
                {
                    AllowedUpdates = Array.Empty<Telegram.Bot.Types.Enums.UpdateType>(),
                };
                // StartReceiving returns at once and keeps polling in the background until CTS is
                // cancelled, calling HandleUpdateAsync for each update and HandleErrorAsync for
                // each failure.
                Client.StartReceiving(HandleUpdateAsync, HandleErrorAsync, receiverOptions, CTS.Token);

                return TLResult.Success();
            }
            catch (Exception ex)
            {
                // Clearing Client makes IsConnected report false; polling from an earlier
                // connection stays stopped because its CTS was cancelled at the start.
                Client = null;
                return TLResult.InternalError(ex.GetMessage());
            }
        }

        /// <summary>
        /// Stops polling before calling Close so no new updates arrive during shutdown. Errors
        /// are ignored, and if Close throws, Client and CTS stay set.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                if (Client == null)
                    return;

                if (CTS != null)
                    CTS.Cancel();

                Client.Close().GetAwaiter().GetResult();

                Client = null;
                CTS = null;
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Runs on the polling side. The chat is recorded before the message is queued, so by the
        /// time GetReceivedMessage can return a message, its chat is already known to CreateChatId
        /// and GetListChats. Edited messages, channel posts and all other update kinds set neither
        /// Message nor CallbackQuery, so they are dropped.
        /// </summary>
        async Task HandleUpdateAsync(ITelegramBotClient botClient, Update update, System.Threading.CancellationToken cancellationToken)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                if (update.Message is { } message)
                {
                    var msg = new BotMessage(message);
                    var chat = BotChat.Create(msg);
                    AddBotChat(chat);
                    ReceivedMessages.Add(msg);
                }
                else if (update.CallbackQuery is { } callbackquery)
                {
                    // A pressed inline button arrives as a callback query and goes into the same
                    // queue as messages, so the caller reads both through GetReceivedMessage.
                    var msg = new BotMessage(callbackquery);
                    var chat = BotChat.Create(msg);
                    AddBotChat(chat);
                    ReceivedMessages.Add(msg);
                }
            });
        }

        /// <summary>
        /// Only errors that Telegram itself returned are logged; other exceptions raised while
        /// polling, such as network failures, are not written to the log here.
        /// </summary>
        async Task HandleErrorAsync(ITelegramBotClient botClient, Exception exception, System.Threading.CancellationToken cancellationToken)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                if (exception is ApiRequestException apiRequestException)
                {
                    Logger.Log(apiRequestException.ToString());
                }
            });
        }

        /// <summary>
        /// Does not wait: it returns the oldest queued item, or null when the queue is empty.
        /// </summary>
        public BotMessage GetReceivedMessage()
        {
            return TakeOldest(ReceivedMessages);
        }

        /// <summary>
        /// The queue step of GetReceivedMessage, shared with ClassClient.
        /// </summary>
        internal static T TakeOldest<T>(SynchronizedCollection<T> ReceivedMessages) where T : class
        {
            // Count, the indexer and RemoveAt each take the lock separately; if any of them throws
            // in between, for example because another taker emptied the list first, the caller
            // gets null instead of an exception.
            try
            {
                if (ReceivedMessages.Count == 0)
                    return null;
                var message = ReceivedMessages[0];
                ReceivedMessages.RemoveAt(0);
                return message;
            }
            catch
            {
                // Ignore
                return null;
            }
        }

        /// <summary>
        /// Keys are lower-cased usernames and values are chat ids. Two chats whose usernames differ
        /// only in case collapse into one entry, and the later one wins. If a chat has a null
        /// username, ToLower throws and the catch returns the entries gathered up to that point.
        /// </summary>
        public Hashtable GetListChats()
        {
            Hashtable lc = new Hashtable();
            try
            {
                lock (ListChats.SyncRoot)
                foreach (var chat in ListChats)
                {
                    lc[chat.Username.ToLower()] = chat.Id;
                }
            }
            catch
            {
                // Ignore
            }
            return lc;
        }

        private ChatId CreateChatId(string chatid2username)
        {
            if (long.TryParse(chatid2username, out var chatid))
                return new ChatId(chatid);

            chatid2username = chatid2username.TrimStart('@').ToLower();
            lock (ListChats.SyncRoot)
            foreach (var chat in ListChats)
            {
                if (chat.Username.ToLower() == chatid2username)
                {
                    return new ChatId(chat.Id);
                }
            }
            return new ChatId("@" + chatid2username);
        }

        /// <summary>
        /// Plain text with no thread.
        /// </summary>
        public TLResult SendText(string chatid2username, string messageid, string text)
        {
            return SendText(chatid2username, messageid, text, null);
        }

        /// <summary>
        /// Calls GetChat before sending, so an unknown or unreachable chat fails at that point and
        /// passes through the same retry check as a failed send. On success, the sent message is
        /// returned inside the result as a BotMessage.
        /// </summary>
        public TLResult SendText(string chatid2username, string messageid, string text, string threadid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    var chat = Client.GetChat(chatId).GetAwaiter().GetResult();
                    // A messageid that is empty or not a number gives 0, and 0 sends no reply
                    // parameters: a plain message that is not a reply.
                    int.TryParse(messageid, out var mid);
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    // A missing or non-numeric threadid leaves tid at 0, and that value is passed
                    // to the request unchanged.
                    int.TryParse(threadid, out var tid);
                    var message = Client.SendMessage
                    (
                        chatId: chatId,
                        text: text,
                        messageThreadId: tid,
                        parseMode: parsemode ?? default,
                        entities: null,
                        linkPreviewOptions: DisableWebPagePreview,
                        disableNotification: DisableNotification,
                        replyParameters: mid != 0 ? mid : null,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    // attempts is passed by reference, so whatever CheckForRetry does to it
                    // carries over to the next pass; on a retry the whole request, including the
                    // chat lookup, is built again.
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }            
        }

        /// <summary>
        /// Unlike the send calls, messageid must be a number: int.Parse throws on empty or
        /// non-numeric text, and that failure goes through the retry check like any other. The
        /// caption is sent with the default parse mode whatever IsFormattingHtml is set to.
        /// </summary>
        public TLResult EditCaption(string chatid2username, string messageid, string text)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    var mid = int.Parse(messageid);
                    var message = Client.EditMessageCaption
                    (
                        chatId: chatId,
                        messageId: mid,
                        caption: text,
                        parseMode: default,
                        captionEntities: null,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        /// <summary>
        /// Replaces the text of an existing message; as in EditCaption, messageid must parse as an
        /// int or the call ends in the retry check.
        /// </summary>
        public TLResult EditText(string chatid2username, string messageid, string text)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    var mid = int.Parse(messageid);
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    var message = Client.EditMessageText
                    (
                        chatId: chatId,
                        messageId: mid,
                        text: text,
                        parseMode: parsemode ?? default,
                        entities: null,
                        linkPreviewOptions: DisableWebPagePreview,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        /// <summary>
        /// Edits the text and attaches a new inline keyboard built from buttonsobj, with the same
        /// row layout as SendButton.
        /// </summary>
        public TLResult EditButton(string chatid2username, string messageid, string text, object buttonsobj, int buttoncols)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    var mid = int.Parse(messageid);
                    var klist = new List<List<InlineKeyboardButton>>();
                    int row = 0;
                    dynamic buttons = buttonsobj;
                    // buttonsobj is walked dynamically, so each item must expose Key, used as the
                    // button label, and Value, cast to string as the callback data. A
                    // Dictionary<string,string> or a Hashtable fits, but a Hashtable does not
                    // enumerate in insertion order.
                    foreach (var item in buttons)
                    {
                        InlineKeyboardButton k = new InlineKeyboardButton(item.Key);
                        k.CallbackData = (string)item.Value;
                        // A row is closed only when it already holds buttoncols buttons; with
                        // buttoncols at 0 or below, row stays 0 and all buttons share a single
                        // row.
                        if (buttoncols > 0 && row < klist.Count)
                        {
                            var count = klist[row].Count;
                            if (count >= buttoncols)
                                ++row;
                        }
                        // Creates the row list on first use; row never moves ahead by more than
                        // one, so each button adds at most one new list.
                        while (row >= klist.Count)
                            klist.Add(new List<InlineKeyboardButton>());
                        klist[row].Add(k);
                    }
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    var keyboard = new InlineKeyboardMarkup(klist);
                    var message = Client.EditMessageText
                    (
                        chatId: chatId,
                        messageId: mid,
                        text: text,
                        parseMode: parsemode ?? default,
                        entities: null,
                        linkPreviewOptions: DisableWebPagePreview,
                        replyMarkup: keyboard,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        /// <summary>
        /// Without a column limit, every button goes into one row, and no thread is set.
        /// </summary>
        public TLResult SendButton(string chatid2username, string messageid, string text, object buttonsobj)
        {
            return SendButton(chatid2username, messageid, text, buttonsobj, 0, null);
        }

        public TLResult SendButton(string chatid2username, string messageid, string text, object buttonsobj, int buttoncols)
        {
            return SendButton(chatid2username, messageid, text, buttonsobj, buttoncols, null);
        }

        /// <summary>
        /// Sends text with an inline keyboard; as in SendText, a message id that is not a number
        /// sends a plain message rather than a reply.
        /// </summary>
        public TLResult SendButton(string chatid2username, string messageid, string text, object buttonsobj, int buttoncols, string threadid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    int mid = 0;
                    int.TryParse(messageid, out mid);
                    var klist = new List<List<InlineKeyboardButton>>();
                    int row = 0;
                    dynamic buttons = buttonsobj;
                    // With buttoncols 2 and five items A to E: A starts row 0 and B joins it, C
                    // finds row 0 full and opens row 1, D joins it, and E opens row 2. The
                    // keyboard is [A,B], [C,D], [E].
                    foreach (var item in buttons)
                    {
                        InlineKeyboardButton k = new InlineKeyboardButton(item.Key);
                        k.CallbackData = (string)item.Value;
                        if (buttoncols > 0 && row < klist.Count)
                        {
                            var count = klist[row].Count;
                            if (count >= buttoncols)
                                ++row;
                        }
                        while (row >= klist.Count)
                            klist.Add(new List<InlineKeyboardButton>());
                        klist[row].Add(k);
                    }
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    int.TryParse(threadid, out var tid);
                    var keyboard = new InlineKeyboardMarkup(klist);
                    var message = Client.SendMessage
                    (
                        chatId: chatId,
                        text: text,
                        messageThreadId: tid,
                        parseMode: parsemode ?? default,
                        entities: null,
                        linkPreviewOptions: DisableWebPagePreview,
                        disableNotification: DisableNotification,
                        replyParameters: mid != 0 ? mid : null,
                        replyMarkup: keyboard,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        public TLResult SendContact(string chatid2username, string messageid, string phoneNumber, string firstName, string lastName)
        {
            return SendContact(chatid2username, messageid, phoneNumber, firstName, lastName, null);
        }

        /// <summary>
        /// Sends a phone contact; an empty lastName is turned into null so that an empty string is
        /// not passed to the request.
        /// </summary>
        public TLResult SendContact(string chatid2username, string messageid, string phoneNumber, string firstName, string lastName, string threadid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    int mid = 0;
                    int.TryParse(messageid, out mid);
                    if (string.IsNullOrEmpty(lastName))
                        lastName = null;
                    int.TryParse(threadid, out var tid);
                    var message = Client.SendContact
                    (
                        chatId: chatId,
                        phoneNumber: phoneNumber,
                        firstName: firstName,
                        messageThreadId: tid,
                        lastName: lastName,
                        vcard: null,
                        disableNotification: DisableNotification,
                        replyParameters: mid != 0 ? mid : null,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        public TLResult SendFile(string chatid2username, string messageid, string filename)
        {
            return SendFile(chatid2username, messageid, filename, null);
        }

        public TLResult SendFile(string chatid2username, string messageid, string filename, string caption)
        {
            return SendFile(chatid2username, messageid, filename, caption, null);
        }

        /// <summary>
        /// Uploads a local file as a document. The file is opened inside the loop, so each retry
        /// reads it again from the start, and the using declaration closes the stream at the end of
        /// every pass. A missing file throws at OpenRead and goes through the retry check like a
        /// network error.
        /// </summary>
        public TLResult SendFile(string chatid2username, string messageid, string filename, string caption, string threadid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    int mid = 0;
                    int.TryParse(messageid, out mid);
                    using var fileStream = System.IO.File.OpenRead(filename);
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    int.TryParse(threadid, out var tid);
                    // Only the name part is sent with the upload, so C:\data\report.pdf goes out
                    // as report.pdf.
                    var tofile = InputFile.FromStream(fileStream, Path.GetFileName(filename));
                    var message = Client.SendDocument
                    (
                        chatId,
                        tofile,
                        messageThreadId: tid,
                        thumbnail: null,
                        caption: caption,
                        parseMode: parsemode ?? default,
                        captionEntities: null,
                        disableNotification: DisableNotification,
                        replyParameters: mid != 0 ? mid : null,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        public TLResult SendPhoto(string chatid2username, string messageid, string filename)
        {
            return SendPhoto(chatid2username, messageid, filename, null);
        }

        public TLResult SendPhoto(string chatid2username, string messageid, string filename, string caption)
        {
            return SendPhoto(chatid2username, messageid, filename, caption, null);
        }

        /// <summary>
        /// Follows the same steps as SendFile, but sends the file as a photo.
        /// </summary>
        public TLResult SendPhoto(string chatid2username, string messageid, string filename, string caption, string threadid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    int mid = 0;
                    int.TryParse(messageid, out mid);
                    using var fileStream = System.IO.File.OpenRead(filename);
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    int.TryParse(threadid, out var tid);
                    var tofile = InputFile.FromStream(fileStream, Path.GetFileName(filename));
                    var message = Client.SendPhoto
                    (
                        chatId,
                        tofile,
                        messageThreadId: tid,
                        caption: caption,
                        parseMode: parsemode ?? default,
                        captionEntities: null,
                        disableNotification: DisableNotification,
                        replyParameters: mid != 0 ? mid : null,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        public TLResult SendVoice(string chatid2username, string messageid, string filename)
        {
            return SendVoice(chatid2username, messageid, filename, null);
        }

        public TLResult SendVoice(string chatid2username, string messageid, string filename, string caption)
        {
            return SendVoice(chatid2username, messageid, filename, caption, null);
        }

        /// <summary>
        /// Follows the same steps as SendFile, sends the file as a voice message and gives no
        /// duration.
        /// </summary>
        public TLResult SendVoice(string chatid2username, string messageid, string filename, string caption, string threadid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    int mid = 0;
                    int.TryParse(messageid, out mid);
                    using var fileStream = System.IO.File.OpenRead(filename);
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    int.TryParse(threadid, out var tid);
                    var tofile = InputFile.FromStream(fileStream, Path.GetFileName(filename));
                    var message = Client.SendVoice
                    (
                        chatId,
                        tofile,
                        messageThreadId: tid,
                        caption: caption,
                        parseMode: parsemode ?? default,
                        captionEntities: null,
                        duration: null,
                        disableNotification: DisableNotification,
                        replyParameters: mid != 0 ? mid : null,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        public TLResult SendVideo(string chatid2username, string messageid, string filename)
        {
            return SendVideo(chatid2username, messageid, filename, null);
        }

        public TLResult SendVideo(string chatid2username, string messageid, string filename, string caption)
        {
            return SendVideo(chatid2username, messageid, filename, caption, null);
        }

        /// <summary>
        /// Follows the same steps as SendFile, sends the file as a video and gives no size,
        /// duration or thumbnail.
        /// </summary>
        public TLResult SendVideo(string chatid2username, string messageid, string filename, string caption, string threadid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    int mid = 0;
                    int.TryParse(messageid, out mid);
                    using var fileStream = System.IO.File.OpenRead(filename);
                    Telegram.Bot.Types.Enums.ParseMode? parsemode = null;
                    if (IsFormattingHtml)
                        parsemode = Telegram.Bot.Types.Enums.ParseMode.Html;
                    int.TryParse(threadid, out var tid);
                    var tofile = InputFile.FromStream(fileStream, Path.GetFileName(filename));
                    var message = Client.SendVideo
                    (
                        chatId,
                        tofile,
                        messageThreadId: tid,
                        duration: null,
                        width: null,
                        height: null,
                        thumbnail: null,
                        caption: caption,
                        parseMode: parsemode ?? default,
                        captionEntities: null,
                        disableNotification: DisableNotification,
                        replyParameters: mid != 0 ? mid : null,
                        replyMarkup: null,
                        cancellationToken: default
                    ).GetAwaiter().GetResult();
                    var msg = new BotMessage(message);
                    return TLResult.Success(msg);
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        /// <summary>
        /// Writes the file behind message.FileId to filename, creating the target folder first.
        /// Success carries no data; the written file is the result.
        /// </summary>
        public TLResult DownloadFile(BotMessage message, string filename)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    // Folder errors are ignored here. For example, a bare name such as
                    // "report.pdf" has no directory part, so CreateDirectory throws on the empty
                    // string while the file can still be written to the current folder.
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(filename));
                    }
                    catch
                    {
                        // Ignore
                    }
                    // OpenWrite does not truncate, so an older and longer file would keep its tail
                    // after the new bytes; deleting it first prevents that. Delete does nothing
                    // when the file does not exist.
                    System.IO.File.Delete(filename);
                    using (var destinationStream = System.IO.File.OpenWrite(filename))
                    {
                        // The stream is closed before Success is returned, so the file is complete
                        // by the time the caller sees the result.
                        Client.GetInfoAndDownloadFile(message.FileId, destinationStream).GetAwaiter().GetResult();
                    }
                    return TLResult.Success();
                }
                catch (Exception ex)
                {
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        public TLResult GetMessageThread(string chatid2username, string messageid)
        {
            var attempts = NumberAttempts;
            if (attempts < 0)
                attempts = 0;
            while (true)
            {
                try
                {
                    var chatId = CreateChatId(chatid2username);
                    long.TryParse(messageid, out var mid);
                    return TLResult.Error("Message thread not found");
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                    if (ClassSystem.CheckForRetry(ex, ref attempts))
                        continue;
                    return TLResult.InternalError(ex.GetMessage());
                }
            }
        }

        /// <summary>
        /// Adds a chat only when no known chat has the same id, and saves only in that case, so
        /// repeated messages from one chat do not rewrite the file. The lock covers only the search
        /// loop.
        /// </summary>
        private void AddBotChat(BotChat thischat)
        {
            lock (ListChats.SyncRoot)
            foreach (var chat in ListChats)
            {
                if (chat.Id == thischat.Id)
                    return;
            }

            ListChats.Add(thischat);
            SaveListChats();
        }

        /// <summary>
        /// Replaces the known chats with the username-to-id pairs in newlist and saves them.
        /// Usernames are stored with their case as given, because lookups lower-case both sides. A
        /// null newlist throws after Clear, which leaves the list empty and unsaved. Before
        /// CreateConnection, the save step cannot build the data file path, so the list exists only
        /// in memory.
        /// </summary>
        public void SetListChats(Dictionary<string, long> newlist)
        {
            try
            {
                ListChats.Clear();
                foreach (var item in newlist)
                {
                    var chat = new BotChat()
                    {
                        Id = item.Value,
                        Username = item.Key,
                    };
                    ListChats.Add(chat);
                }
                SaveListChats();
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Rebuilds the list from this bot's data file, one exported chat per line. A missing or
        /// unreadable file leaves the list empty. Blank lines, and lines for which Import returns
        /// null, are skipped instead of ending the load.
        /// </summary>
        private void LoadListChats()
        {
            try
            {
                // Cleared first so that chats from a previously connected bot do not carry over to
                // the new one.
                ListChats.Clear();
                var datafile = GetDataFileName("listchats.dat");
                var lines = System.IO.File.ReadAllLines(datafile, System.Text.Encoding.UTF8);
                foreach (var line in lines)
                {
                    if (line.Length == 0)
                        continue;
                    var chat = BotChat.Import(line);
                    if (chat == null)
                        continue;
                    ListChats.Add(chat);
                }
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Builds the path temp/ProcessAgentData/TelegramBot/&lt;bot id&gt;/name and creates the
        /// folder, so each bot id gets its own folder; id 123456 gives
        /// .../TelegramBot/123456/listchats.dat. It throws when Client is null.
        /// </summary>
        private string GetDataFileName(string name)
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ProcessAgentData", "TelegramBot", $"{Client.BotId}");
            System.IO.Directory.CreateDirectory(path);
            path = System.IO.Path.Combine(path, name);
            return path;
        }

        /// <summary>
        /// Rewrites the whole file from the current list, one Export line per chat, in UTF-8 to
        /// match LoadListChats. The text is built while the lock is held and written to disk after
        /// the lock is released. Any failure, including having no client yet, is ignored.
        /// </summary>
        private void SaveListChats()
        {
            try
            {
                var datafile = GetDataFileName("listchats.dat");
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                lock (ListChats.SyncRoot)
                foreach (var chat in ListChats)
                {
                    sb.AppendLine(chat.Export());
                }
                System.IO.File.WriteAllText(datafile, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch
            {
                // Ignore
            }
        }
    }
}
