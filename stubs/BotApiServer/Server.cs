// Stand-in for Telegram's Bot API server. It listens on 127.0.0.1 as the HTTP proxy the client's
// settings name: a CONNECT to api.telegram.org:443 is answered, then HTTPS is served with the
// certificate given (see make-cert.sh). Plain HTTP on the same port is the users' side: a user
// writes to a bot, presses a button of a message the bot sent, and reads what the bot sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BotApiServer
{
    public class Server
    {
        private class ApiError : Exception
        {
            public readonly int Code;
            public ApiError(int code, string description) : base(description) { Code = code; }
        }

        private class Bot
        {
            public long Id;
            public string Token;
            public string Username;
            public List<JObject> Updates = new List<JObject>();
            public long NextUpdateId = 1;
            public int NextMessageId = 1;
            public Dictionary<long, List<JObject>> Chats = new Dictionary<long, List<JObject>>();
        }

        private class StoredFile
        {
            public string Id;
            public string Path;
            public byte[] Data;
        }

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly Dictionary<string, Bot> bots = new Dictionary<string, Bot>();
        private readonly Dictionary<long, JObject> users = new Dictionary<long, JObject>();
        private readonly Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private bool stopped = false;
        private readonly ConcurrentDictionary<string, int> calls = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A bot for each token, named test{id}_bot after the token's numeric part.</summary>
        public Server(int port, string certificateFile, IEnumerable<string> tokens)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            certificate = new X509Certificate2(certificateFile, "");
            foreach (string token in tokens)
            {
                long id = long.Parse(token.Split(':')[0]);
                bots[token] = new Bot { Id = id, Token = token, Username = $"test{id}_bot" };
            }
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public IEnumerable<string> BotUsernames => bots.Values.Select(b => b.Username);

        /// <summary>How many times a Bot API method has been called.</summary>
        public int Calls(string method) => calls.TryGetValue(method, out int count) ? count : 0;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (connections) connections.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening, ends the long polls waiting and closes every connection.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (this)
            {
                stopped = true;
                Monitor.PulseAll(this);
            }
            lock (connections) connections.ForEach(c => c.Close());
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.SendTimeout = 10000;
                    Stream stream = client.GetStream();
                    Request request = Http.Read(stream);
                    if (request?.Method == "CONNECT")
                    {
                        Http.WriteRaw(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                        request = Http.Read(stream);
                    }
                    while (request != null)
                    {
                        Respond(stream, request);
                        request = Http.Read(stream);
                    }
                }
                catch (Exception)
                {
                    // The peer went away, or spoke no HTTP.
                }
            }
        }

        private void Respond(Stream stream, Request request)
        {
            string[] parts = request.Path.TrimStart('/').Split(new[] { '/' }, 3);
            int code = 200;
            JToken result;
            try
            {
                if (parts[0].StartsWith("bot") && parts.Length == 2)
                {
                    result = BotMethod(FindBot(parts[0].Substring(3)), parts[1], request);
                }
                else if (parts[0] == "file" && parts.Length == 3)
                {
                    FindBot(parts[1].Substring(3));
                    StoredFile file;
                    lock (this) file = files.Values.FirstOrDefault(f => f.Path == parts[2]) ?? throw new ApiError(404, "Not Found");
                    Http.Write(stream, 200, "application/octet-stream", file.Data);
                    return;
                }
                else if (parts[0] == "user" && parts.Length == 2)
                {
                    if (parts[1] == "file")
                    {
                        StoredFile file;
                        lock (this) files.TryGetValue(request.Text("file_id") ?? "", out file);
                        Http.Write(stream, file == null ? 404 : 200, "application/octet-stream", file?.Data ?? new byte[0]);
                        return;
                    }
                    result = UserMethod(parts[1], request);
                }
                else
                {
                    throw new ApiError(404, "Not Found");
                }
            }
            catch (Exception ex)
            {
                code = ex is ApiError api ? api.Code : 400;
                result = null;
                string description = ex is ApiError ? ex.Message : "Bad Request: " + ex.Message;
                var error = new JObject { ["ok"] = false, ["error_code"] = code, ["description"] = description };
                Http.Write(stream, code, "application/json", Encoding.UTF8.GetBytes(error.ToString(Formatting.None)));
                return;
            }
            var answer = new JObject { ["ok"] = true, ["result"] = result };
            Http.Write(stream, code, "application/json", Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private Bot FindBot(string token)
        {
            lock (this) return bots.TryGetValue(token, out Bot bot) ? bot : throw new ApiError(401, "Unauthorized");
        }

        private static ApiError BadRequest(string description) => new ApiError(400, "Bad Request: " + description);

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// getMe here gives only id, is_bot, a fixed first_name and username. The Bot API's answer
        /// also has can_join_groups, can_read_all_group_messages and supports_inline_queries.
        /// </summary>
        private JObject BotUser(Bot bot) => new JObject { ["id"] = bot.Id, ["is_bot"] = true, ["first_name"] = "Test bot", ["username"] = bot.Username };

        private JObject ChatObject(long id)
        {
            JObject user = users[id];
            var chat = new JObject { ["id"] = id, ["type"] = "private" };
            foreach (string field in new[] { "first_name", "last_name", "username" })
                if (user[field] != null) chat[field] = user[field];
            return chat;
        }

        /// <summary>The private chat that chat_id names, by id or @username, once its user has written to the bot.</summary>
        private long FindChat(Bot bot, Request request)
        {
            string chatId = request.Text("chat_id") ?? "";
            long id;
            // Here @username also finds a user's private chat. The Bot API takes @username in
            // chat_id only for public groups and channels.
            if (chatId.StartsWith("@"))
                id = users.Values.Where(u => string.Equals((string)u["username"], chatId.Substring(1), StringComparison.OrdinalIgnoreCase)).Select(u => (long)u["id"]).FirstOrDefault();
            else
                long.TryParse(chatId, out id);
            if (!bot.Chats.ContainsKey(id)) throw BadRequest("chat not found");
            return id;
        }

        private JObject FindMessage(Bot bot, long chatId, long messageId) => bot.Chats[chatId].FirstOrDefault(m => (long)m["message_id"] == messageId);

        private void AddUpdate(Bot bot, string kind, JObject value)
        {
            bot.Updates.Add(new JObject { ["update_id"] = bot.NextUpdateId++, [kind] = value });
            Monitor.PulseAll(this);
        }

        private JToken BotMethod(Bot bot, string method, Request request)
        {
            calls.AddOrUpdate(method, 1, (m, n) => n + 1);
            lock (this)
            {
                switch (method.ToLowerInvariant())
                {
                    case "getme":
                        return BotUser(bot);
                    case "deletewebhook":
                    // close always succeeds here. The Bot API refuses it with error 429 for the
                    // first ten minutes after the bot starts.
                    case "close":
                        return true;
                    case "getupdates":
                        return GetUpdates(bot, request);
                    case "getchat":
                        return ChatObject(FindChat(bot, request));
                    case "sendmessage":
                        return Send(bot, request, m => SetText(m, "text", request.Text("text"), request.Text("parse_mode")));
                    case "sendcontact":
                        return Send(bot, request, m =>
                        {
                            var contact = new JObject { ["phone_number"] = request.Text("phone_number"), ["first_name"] = request.Text("first_name") };
                            if (request.Text("last_name") != null) contact["last_name"] = request.Text("last_name");
                            m["contact"] = contact;
                        });
                    case "senddocument":
                    case "sendphoto":
                    case "sendvoice":
                    case "sendvideo":
                        return SendFile(bot, method.Substring(4).ToLowerInvariant(), request);
                    case "editmessagetext":
                    case "editmessagecaption":
                        return Edit(bot, method.EndsWith("Text", StringComparison.OrdinalIgnoreCase) ? "text" : "caption", request);
                    case "getfile":
                        files.TryGetValue(request.Text("file_id") ?? "", out StoredFile file);
                        if (file == null) throw BadRequest("invalid file_id");
                        JObject info = FileObject(file);
                        info["file_path"] = file.Path;
                        return info;
                    // Methods left out of this switch, such as answerCallbackQuery, deleteMessage
                    // and sendMediaGroup, get 404 here, though the Bot API serves them.
                    default:
                        throw new ApiError(404, "Not Found");
                }
            }
        }

        /// <summary>Drops the updates before offset, then waits up to timeout seconds for one.</summary>
        private JToken GetUpdates(Bot bot, Request request)
        {
            long offset = request.Number("offset");
            long limit = request.Number("limit");
            // A negative offset removes nothing here, and the oldest updates come first; the Bot
            // API returns the last -offset updates instead. allowed_updates is ignored.
            bot.Updates.RemoveAll(u => (long)u["update_id"] < offset);
            DateTime until = DateTime.UtcNow.AddSeconds(request.Number("timeout"));
            TimeSpan left;
            while (bot.Updates.Count == 0 && !stopped && (left = until - DateTime.UtcNow) > TimeSpan.Zero)
                Monitor.Wait(this, left);
            // A limit over 100 is used as given, while the Bot API accepts only 1 to 100.
            return new JArray(bot.Updates.Take(limit > 0 ? (int)limit : 100));
        }

        /// <summary>A new message from the bot in the chat, with its thread, reply and keyboard.</summary>
        private JObject Send(Bot bot, Request request, Action<JObject> fill)
        {
            long chatId = FindChat(bot, request);
            var message = new JObject { ["message_id"] = bot.NextMessageId, ["from"] = BotUser(bot), ["chat"] = ChatObject(chatId), ["date"] = Now };
            if (request.Number("message_thread_id") > 0) message["message_thread_id"] = request.Number("message_thread_id");
            // allow_sending_without_reply is ignored, so a missing message always fails here. The
            // Bot API would then send without the reply.
            long replyTo = (long?)request.Field("reply_parameters")?["message_id"] ?? 0;
            if (replyTo != 0)
                message["reply_to_message"] = FindMessage(bot, chatId, replyTo)?.DeepClone() ?? throw BadRequest("message to be replied not found");
            // Any reply_markup is kept as sent, reply keyboards included. A Bot API message's
            // reply_markup only ever holds an inline keyboard.
            if (request.Field("reply_markup") != null) message["reply_markup"] = request.Field("reply_markup");
            fill(message);
            bot.NextMessageId++;
            bot.Chats[chatId].Add(message);
            return message;
        }

        /// <summary>Plain text, or HTML turned into text and entities, as the server does.</summary>
        private static void SetText(JObject message, string field, string text, string parseMode)
        {
            // Only emptiness before parsing is checked. The Bot API wants 1 to 4096 characters of
            // text, or up to 1024 of caption, after parsing, so <b></b> fails there.
            if (field == "text" && string.IsNullOrEmpty(text)) throw BadRequest("message text is empty");
            var entities = new JArray();
            // Markdown and MarkdownV2 are not parsed: the text is kept raw with no entities. The
            // entities and caption_entities parameters are ignored.
            if (string.Equals(parseMode, "HTML", StringComparison.OrdinalIgnoreCase)) text = Html.Parse(text ?? "", entities);
            message[field] = text;
            message.Remove(field == "text" ? "entities" : "caption_entities");
            if (entities.Count > 0) message[field == "text" ? "entities" : "caption_entities"] = entities;
        }

        private StoredFile Store(string kind, Upload upload)
        {
            string id = $"file{files.Count + 1}";
            var file = new StoredFile { Id = id, Path = $"{kind}s/{id}{Path.GetExtension(upload.FileName)}", Data = upload.Data };
            files[id] = file;
            return file;
        }

        /// <summary>The fields every file object has.</summary>
        private static JObject FileObject(StoredFile file) => new JObject { ["file_id"] = file.Id, ["file_unique_id"] = "u" + file.Id, ["file_size"] = file.Data.Length };

        private JObject SendFile(Bot bot, string kind, Request request)
        {
            Upload upload = request.File(kind) ?? throw BadRequest($"there is no {kind} in the request");
            JToken content;
            if (kind == "photo")
            {
                int width, height;
                try
                {
                    using (var image = System.Drawing.Image.FromStream(new MemoryStream(upload.Data)))
                    {
                        width = image.Width;
                        height = image.Height;
                    }
                }
                catch
                {
                    throw BadRequest("IMAGE_PROCESS_FAILED");
                }
                StoredFile photo = Store(kind, upload);
                JObject size = FileObject(photo);
                size["width"] = width;
                size["height"] = height;
                // One size at the image's own width and height is given, while the Bot API's photo
                // array can list several scaled sizes.
                content = new JArray(size);
            }
            else
            {
                StoredFile file = Store(kind, upload);
                JObject media = FileObject(file);
                if (kind == "document") media["file_name"] = upload.FileName;
                // Voice and video get duration 0, and video a 0 by 0 size. The duration, width and
                // height parameters are ignored, while the Bot API reports real values.
                if (kind != "document") media["duration"] = 0;
                if (kind == "video") { media["width"] = 0; media["height"] = 0; }
                content = media;
            }
            return Send(bot, request, m =>
            {
                m[kind] = content;
                if (request.Text("caption") != null) SetText(m, "caption", request.Text("caption"), request.Text("parse_mode"));
            });
        }

        /// <summary>Changes the text or caption of a message the bot sent; its keyboard becomes the one given, or none.</summary>
        private JObject Edit(Bot bot, string field, Request request)
        {
            long chatId = FindChat(bot, request);
            JObject message = FindMessage(bot, chatId, request.Number("message_id"));
            if (message == null || message["from"]?["is_bot"]?.Value<bool>() != true) throw BadRequest("message to edit not found");
            bool hasMedia = new[] { "document", "photo", "voice", "video" }.Any(k => message[k] != null);
            if (field == "text" && message["text"] == null) throw BadRequest("there is no text in the message to edit");
            if (field == "caption" && !hasMedia) throw BadRequest("there is no caption in the message to edit");
            // Setting the same text again succeeds here, while the Bot API answers 400 with
            // message is not modified. inline_message_id is not supported.
            SetText(message, field, request.Text(field), request.Text("parse_mode"));
            message["edit_date"] = Now;
            message.Remove("reply_markup");
            if (request.Field("reply_markup") != null) message["reply_markup"] = request.Field("reply_markup");
            return message;
        }

        /// <summary>
        /// The users' side: send (text, or the body as a file named file_name), press (a button's
        /// data on a message the bot sent) and read (what the bot sent to the user's chat).
        /// </summary>
        private JToken UserMethod(string method, Request request)
        {
            lock (this)
            {
                string name = request.Text("bot") ?? "";
                Bot bot = bots.Values.FirstOrDefault(b => string.Equals(b.Username, name.TrimStart('@'), StringComparison.OrdinalIgnoreCase)) ?? throw new ApiError(404, "Bot not found: " + name);
                long userId = request.Number("user");
                if (userId <= 0) throw BadRequest("user is required");
                if (!users.TryGetValue(userId, out JObject user))
                    users[userId] = user = new JObject { ["id"] = userId, ["is_bot"] = false, ["first_name"] = "User " + userId };
                foreach (string field in new[] { "first_name", "last_name", "username" })
                    if (request.Text(field) != null) user[field] = request.Text(field);

                switch (method)
                {
                    case "send":
                        if (!bot.Chats.ContainsKey(userId)) bot.Chats[userId] = new List<JObject>();
                        var message = new JObject { ["message_id"] = bot.NextMessageId++, ["from"] = user.DeepClone(), ["chat"] = ChatObject(userId), ["date"] = Now };
                        if (request.Text("file_name") != null)
                        {
                            StoredFile file = Store("document", new Upload { FileName = request.Text("file_name"), Data = request.Body });
                            JObject document = FileObject(file);
                            document["file_name"] = request.Text("file_name");
                            message["document"] = document;
                            if (request.Text("text") != null) message["caption"] = request.Text("text");
                        }
                        else
                        {
                            message["text"] = request.Text("text") ?? throw BadRequest("text or file_name is required");
                        }
                        bot.Chats[userId].Add(message);
                        AddUpdate(bot, "message", message);
                        return message;
                    case "press":
                        if (!bot.Chats.ContainsKey(userId)) throw BadRequest("chat not found");
                        JObject pressed = FindMessage(bot, userId, request.Number("message_id")) ?? throw BadRequest("message not found");
                        string data = request.Text("data");
                        if (!(pressed["reply_markup"]?["inline_keyboard"]?.SelectMany(row => row).Any(b => (string)b["callback_data"] == data) ?? false))
                            throw BadRequest("the message has no button with that data");
                        var query = new JObject
                        {
                            ["id"] = Guid.NewGuid().ToString("N"), ["from"] = user.DeepClone(), ["message"] = pressed.DeepClone(),
                            ["chat_instance"] = userId.ToString(), ["data"] = data,
                        };
                        AddUpdate(bot, "callback_query", query);
                        return query;
                    case "read":
                        return new JArray(bot.Chats.TryGetValue(userId, out var chat) ? chat.Where(m => (bool)m["from"]["is_bot"]) : new JObject[0]);
                    default:
                        throw new ApiError(404, "Not Found");
                }
            }
        }
    }
}
