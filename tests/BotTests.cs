/*
 * Runs ClassBot end to end against a Bot API server started in this process. The BotApi fixture
 * starts that server once for the test class, writes proxy.ini so ClassBot's requests reach it
 * over HTTP, and lets the tests act as Telegram users through the server's /user endpoints. Each
 * test gets a bot from Connect, which records it so Dispose can close it. The test then acts as a
 * user with api.User and checks the result in one of two ways: what the bot saw, through Receive,
 * or what the user saw, through LastRead. The fixture deletes proxy.ini when it is disposed,
 * because the file lives at a fixed shared path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telegram;
using Xunit;

/// <summary>
/// The Bot API stand-in, started in this process with a bot token of its own, and proxy.ini
/// pointing ClassBot at it.
/// </summary>
public class BotApi : IDisposable
{
    /// <summary>
    /// A random six-digit prefix and a GUID suffix give a token in the digits:secret form that is
    /// unique to this fixture, and it is the only token handed to the server.
    /// </summary>
    public readonly string Token = $"{new Random().Next(100000, 999999)}:TEST-{Guid.NewGuid():N}";
    public readonly BotApiServer.Server Server;
    /// <summary>
    /// ClassBot takes its proxy settings from this file (the log check in ConnectWithKnownTokenOnly
    /// depends on it); ProxyTests uses the same path.
    /// </summary>
    private readonly string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Automation Data", "Setting", "proxy.ini");

    public BotApi()
    {
        // Port 0 is passed and the port actually in use is read back from Server.Port afterwards;
        // the certificate path comes from BOTAPI_CERT.
        Server = new BotApiServer.Server(0, Environment.GetEnvironmentVariable("BOTAPI_CERT"), new[] { Token });
        Server.Start();
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        File.WriteAllText(ini, $"[Main]\nManualProxy=1\nType=0\nAddress=127.0.0.1\nPort={Server.Port}\n");
    }

    /// <summary>A user's request on the stand-in's users' side.</summary>
    public JToken User(string method, long user, string query = "", byte[] body = null)
    {
        using var web = new WebClient { Proxy = null };
        // query is appended verbatim after the bot and user parameters, so callers pass pairs
        // already joined with &; an empty query leaves a trailing &.
        string url = $"http://127.0.0.1:{Server.Port}/user/{method}?bot={Server.BotUsernames.First()}&user={user}&{query}";
        // Always a POST through UploadData, with an empty body when none is given; only the result
        // member of the JSON reply is returned, for example the array of messages that read gives.
        return JObject.Parse(Encoding.UTF8.GetString(web.UploadData(url, body ?? new byte[0])))["result"];
    }

    public byte[] FileOf(JToken media)
    {
        using var web = new WebClient { Proxy = null };
        // Photos arrive as an array of sizes, so the file_id of the last entry is used; other
        // media are single objects that carry file_id directly.
        return web.DownloadData($"http://127.0.0.1:{Server.Port}/user/file?file_id={(media is JArray sizes ? sizes.Last : media)["file_id"]}");
    }

    public void Dispose()
    {
        Server.Stop();
        File.Delete(ini);
    }
}

public class BotTests : IClassFixture<BotApi>, IDisposable
{
    private readonly BotApi api;
    /// <summary>
    /// Every bot made by Connect is kept here so that Dispose closes its connection even when an
    /// assertion fails partway through a test.
    /// </summary>
    private readonly List<ClassBot> bots = new List<ClassBot>();

    public BotTests(BotApi api) => this.api = api;

    public void Dispose() => bots.ForEach(b => b.CloseConnection());

    private ClassBot Connect()
    {
        var bot = new ClassBot();
        bots.Add(bot);
        Assert.False(bot.CreateConnection(api.Token, 20).IsError);
        return bot;
    }

    /// <summary>The user writes first, so that the bot may write to the user's chat.</summary>
    private long OpenChat(ClassBot bot, long user)
    {
        api.User("send", user, $"username=user{user}&first_name=User&text=start");
        // Waiting until the bot has received "start" means the chat exists on the bot's side
        // before anything is sent; the user id is returned because it also serves as the private
        // chat id.
        Receive(bot, m => m.Text == "start" && m.ChatId == user);
        return user;
    }

    /// <summary>
    /// Polls for up to 15 seconds and returns the first message that matches; messages that do not
    /// match are passed over by this loop. It sleeps 50 ms only when nothing is queued, so queued
    /// messages are handled without delay.
    /// </summary>
    private static BotMessage Receive(ClassBot bot, Func<BotMessage, bool> match)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < 15)
        {
            var message = bot.GetReceivedMessage();
            if (message != null && match(message)) return message;
            if (message == null) Thread.Sleep(50);
        }
        throw new TimeoutException("No message received");
    }

    /// <summary>
    /// The last entry in the user's read list is the most recent message the user sees, including
    /// any edits to it.
    /// </summary>
    private JObject LastRead(long user) => (JObject)api.User("read", user).Last;

    [Fact]
    public void ConnectWithKnownTokenOnly()
    {
        var bot = Connect();
        Assert.True(bot.IsConnected);
        Assert.Equal(api.Server.BotUsernames.First(), bot.Username);
        // Single() also asserts that exactly one telegram_bot.log exists anywhere under the
        // application-data folder.
        string log = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "telegram_bot.log", SearchOption.AllDirectories).Single();
        Assert.Contains($"Proxy set: HTTP: 127.0.0.1 : {api.Server.Port}", File.ReadAllText(log));

        // An empty token and a well-formed but unregistered token must both fail and leave the bot
        // disconnected.
        foreach (string token in new[] { "", "42:UNKNOWN" })
        {
            var other = new ClassBot();
            Assert.True(other.CreateConnection(token, 20).IsError);
            Assert.False(other.IsConnected);
        }
    }

    [Fact]
    public void ReceiveTextAndDocumentAndKeepTheChats()
    {
        var bot = Connect();
        // User 500 has no username, and the match on "hello" below skips that user's message.
        api.User("send", 500, "first_name=Nameless&text=no username");
        api.User("send", 501, "username=Alice&first_name=Alice&text=hello");
        var text = Receive(bot, m => m.Text == "hello");
        Assert.Equal("Alice", text.From);
        Assert.Equal(501, text.ChatId);
        Assert.False(text.IsFile);

        api.User("send", 501, "file_name=report.txt", new byte[] { 1, 2, 3 });
        var document = Receive(bot, m => m.IsFile);
        Assert.Equal("report.txt", document.FileName);
        Assert.NotEqual("", document.FileId);
        // Chat keys are lowercased usernames, so Alice is stored as alice and maps to chat 501.
        Assert.Equal(501L, bot.GetListChats()["alice"]);

        bot.CloseConnection();
        // A new ClassBot still finds alice, which shows the chat list survives a reconnect.
        var again = Connect();
        Assert.Equal(501L, again.GetListChats()["alice"]);
        again.SetListChats(new Dictionary<string, long> { ["Other"] = 7 });
        // SetListChats replaces the whole list, and its keys are lowercased too.
        Assert.Equal(new object[] { "other" }, again.GetListChats().Keys.Cast<object>());
    }

    [Fact]
    public void SendTextAsReplyOrPlainWithHtmlAndRetries()
    {
        var bot = Connect();
        long chat = OpenChat(bot, 502);
        // With the list emptied, the send to @user502 still has to reach chat 502.
        bot.SetListChats(new Dictionary<string, long>());
        var first = (BotMessage)bot.SendText("@user502", "", "first").Message;
        Assert.Equal("first", LastRead(chat)["text"]);

        // The second argument is the message id to reply to; an empty string sends the message
        // without a reply.
        Assert.False(bot.SendText($"{chat}", $"{first.Id}", "reply").IsError);
        Assert.Equal(first.Id, (int)LastRead(chat)["reply_to_message"]["message_id"]);
        Assert.False(bot.SendText($"{chat}", "", "plain").IsError);
        Assert.Null(LastRead(chat)["reply_to_message"]);

        bot.IsFormattingHtml = true;
        bot.SendText($"{chat}", "", "<b>bold</b> text");
        // With IsFormattingHtml on, the tags become a bold entity instead of literal text.
        Assert.Equal("bold text", LastRead(chat)["text"]);
        Assert.Equal("bold", LastRead(chat)["entities"][0]["type"]);

        bot.NumberAttempts = 2;
        int before = api.Server.Calls("getChat");
        Assert.True(bot.SendText("999999", "", "nobody").IsError);
        // With NumberAttempts = 2, a chat that cannot be found costs three getChat calls: the
        // first try plus two retries.
        Assert.Equal(before + 3, api.Server.Calls("getChat"));
    }

    [Fact]
    public void ButtonsArePressedAndEdited()
    {
        var bot = Connect();
        long chat = OpenChat(bot, 503);
        // Five buttons at two per row lay out as rows of 2, 2 and 1.
        var buttons = Enumerable.Range(1, 5).ToDictionary(i => $"Option {i}", i => $"d{i}");
        var sent = (BotMessage)bot.SendButton($"{chat}", "", "Pick one", buttons, 2).Message;
        var rows = (JArray)LastRead(chat)["reply_markup"]["inline_keyboard"];
        Assert.Equal(new[] { 2, 2, 1 }, rows.Select(r => r.Count()));

        // Acts as the user pressing the third button on the sent message.
        api.User("press", chat, $"message_id={sent.Id}&data=d3");
        var press = Receive(bot, m => m.IsCallback);
        Assert.Equal("d3", press.CallbackData);

        Assert.False(bot.EditButton($"{chat}", $"{sent.Id}", "Picked", new Dictionary<string, string> { ["Undo"] = "undo" }, 1).IsError);
        Assert.Equal("undo", LastRead(chat)["reply_markup"]["inline_keyboard"][0][0]["callback_data"]);
        Assert.False(bot.EditText($"{chat}", $"{sent.Id}", "Done").IsError);
        Assert.Equal("Done", LastRead(chat)["text"]);
        // EditText without buttons leaves the message with no reply_markup.
        Assert.Null(LastRead(chat)["reply_markup"]);
        // A message id that is not a number gives an error result.
        Assert.True(bot.EditText($"{chat}", "first", "Done").IsError);

        string file = Path.GetTempFileName();
        File.WriteAllText(file, "data");
        var document = (BotMessage)bot.SendFile($"{chat}", "", file, "old caption").Message;
        Assert.False(bot.EditCaption($"{chat}", $"{document.Id}", "new caption").IsError);
        Assert.Equal("new caption", LastRead(chat)["caption"]);
    }

    [Fact]
    public void SendContactAndFiles()
    {
        var bot = Connect();
        long chat = OpenChat(bot, 504);
        Assert.False(bot.SendContact($"{chat}", "", "+15550101", "Ann", "").IsError);
        Assert.Equal("Ann", LastRead(chat)["contact"]["first_name"]);
        Assert.Null(LastRead(chat)["contact"]["last_name"]);

        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string picture = Path.Combine(dir, "picture.png");
        // A real 4x3 PNG gives the photo send a valid image; every other kind gets a small byte
        // file named after that kind.
        using (var bitmap = new Bitmap(4, 3)) bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
        var sends = new Dictionary<string, Func<string, TLResult>>
        {
            ["document"] = f => bot.SendFile($"{chat}", "", f, "a document"),
            ["photo"] = f => bot.SendPhoto($"{chat}", "", f, "a photo"),
            ["voice"] = f => bot.SendVoice($"{chat}", "", f, "a voice"),
            ["video"] = f => bot.SendVideo($"{chat}", "", f, "a video"),
        };
        foreach (var send in sends)
        {
            string file = picture;
            if (send.Key != "photo")
                File.WriteAllBytes(file = Path.Combine(dir, send.Key + ".bin"), Encoding.UTF8.GetBytes(send.Key));
            Assert.False(send.Value(file).IsError);
            var seen = LastRead(chat);
            Assert.Equal("a " + send.Key, seen["caption"]);
            Assert.Equal(File.ReadAllBytes(file), api.FileOf(seen[send.Key]));
        }
        // A path to a file that does not exist gives an error result instead of an exception.
        Assert.True(bot.SendFile($"{chat}", "", Path.Combine(dir, "missing.bin")).IsError);
    }

    [Fact]
    public void DownloadTheUsersDocument()
    {
        var bot = Connect();
        // i*7 cut down to a byte makes a varied pattern, for example i=37 gives 259 and stores 3,
        // so any corruption in the round trip shows up.
        byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        api.User("send", 505, "file_name=scan.bin", data);
        var document = Receive(bot, m => m.FileName == "scan.bin");
        // The GUID directory is never created here, so the download succeeds only if DownloadFile
        // creates it.
        string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "scan.bin");
        Assert.False(bot.DownloadFile(document, target).IsError);
        Assert.Equal(data, File.ReadAllBytes(target));
    }

    [Fact]
    public void CloseConnectionDisconnects()
    {
        var bot = Connect();
        bot.CloseConnection();
        Assert.False(bot.IsConnected);
    }
}
