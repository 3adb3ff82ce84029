/*
 * Unit tests that need no server. They cover the BotChat export/import round trip, TLResult
 * factories and text, and the BotMessage and ClientMessage views over Bot API and TDLib objects.
 * They also check title and username fallbacks, date conversion and the rolling file logger. The
 * assembly attribute below turns off parallel execution for every test class, which keeps the
 * tests that write the shared proxy.ini and answer dialogs from running at the same time.
 */
using System;
using System.IO;
using System.Linq;
using SimpleLogger.Logging;
using SimpleLogger.Logging.Formatters;
using SimpleLogger.Logging.Handlers;
using Telegram;
using Bot = Telegram.Bot.Types;
using Td = Telegram.Td.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    [Fact]
    public void BotChatImportReadsWhatExportWrites()
    {
        var chat = BotChat.Import(new BotChat { Id = 42, Username = "bob" }.Export());
        Assert.Equal(42, chat.Id);
        Assert.Equal("bob", chat.Username);
        // Import returns null when the id part is not a number or is empty; an empty username part
        // is allowed and reads as "".
        Assert.Null(BotChat.Import("abc|bob"));
        Assert.Null(BotChat.Import("|bob"));
        var noName = BotChat.Import("5|");
        Assert.Equal(5, noName.Id);
        Assert.Equal("", noName.Username);
    }

    [Fact]
    public void TLResultFactoriesAndText()
    {
        Assert.Equal("ERROR: bad", TLResult.Error("bad").ToString());
        Assert.Equal("ERROR: ERRORCONST_INTERNALBLOCKERROR: x", TLResult.InternalError("x").ToString());
        // Only the outer exception's message is kept; the inner one is not added.
        Assert.Equal("outer", TLResult.Error(new Exception("outer", new Exception("inner"))).ErrorMessage);
        Assert.Equal("True", TLResult.Success(true).ToString());
        Assert.Equal("7", TLResult.Success(7).ToString());
        Assert.False(TLResult.Success().IsError);
        // A success that carries no value prints as an empty string.
        Assert.Equal("", TLResult.Success().ToString());
        var message = new BotMessage(new Bot.Message());
        Assert.Same(message, TLResult.Success(message).Message);
    }

    [Fact]
    public void BotMessageOverBotTypes()
    {
        var photo = new BotMessage(new Bot.Message
        {
            Chat = new Bot.Chat { Id = 9 },
            Photo = new[]
            {
                new Bot.PhotoSize { FileId = "small", FileSize = 1200 },
                new Bot.PhotoSize { FileId = "none" },
                new Bot.PhotoSize { FileId = "big", FileSize = 54000 },
                new Bot.PhotoSize { FileId = "middle", FileSize = 3000 },
            },
        });
        Assert.Equal("", photo.Text);
        Assert.True(photo.IsPhoto && photo.IsFile);
        // FileId takes the size with the largest FileSize (54000, "big") rather than the last
        // entry, and the entry without a size does not win.
        Assert.Equal("big", photo.FileId);
        Assert.Equal(9, photo.ChatId);

        var press = new BotMessage(new Bot.CallbackQuery { Data = "yes", Message = new Bot.Message { Text = "Sure?" } });
        Assert.True(press.IsCallback);
        Assert.Equal("yes", press.CallbackData);
        // For a button press, Text comes from the message the button was attached to.
        Assert.Equal("Sure?", press.Text);
        Assert.False(new BotMessage(new Bot.Message { Text = "hi" }).IsCallback);
    }

    [Fact]
    public void ExtensionsBotGetUser()
    {
        var from = new Bot.User { Id = 3 };
        Assert.Same(from, new Bot.Update { Message = new Bot.Message { From = from } }.GetUser());
        // An update with no user-bearing field, such as a channel post, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => new Bot.Update { ChannelPost = new Bot.Message() }.GetUser());
    }

    [Fact]
    public void TitlesFallBackAndUsernamesArePreferredInOrder()
    {
        var user = new Td.User { Id = 77, FirstName = "Ann", LastName = null };
        Assert.Equal("Ann", user.GetTitle());
        user.FirstName = null;
        user.Usernames = new Td.Usernames { ActiveUsernames = new string[0], DisabledUsernames = new[] { "old" }, EditableUsername = "edit" };
        // With no name and no active username, the title falls back to the first disabled username
        // with @ in front; an active username is preferred when one exists.
        Assert.Equal("@old", user.GetTitle());
        user.Usernames.ActiveUsernames = new[] { "live" };
        Assert.Equal("live", user.GetUsername());
        user.Usernames = null;
        user.PhoneNumber = "15550101";
        Assert.Equal("15550101", user.GetTitle());
        user.PhoneNumber = null;
        // Without usernames the phone number is used, and after that the numeric id; a null user
        // gives "".
        Assert.Equal("77", user.GetTitle());
        Assert.Equal("", ((Td.User)null).GetTitle());
        // A whitespace-only chat title falls back to the chat id.
        Assert.Equal("-5", new Td.Chat { Id = -5, Title = " " }.GetTitle());
        // Date is in Unix seconds: 86400 is one day after the epoch, converted to local time.
        Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), new Td.Message { Date = 86400 }.ToDate());
    }

    [Fact]
    public void ClientMessageTextAndCaptions()
    {
        var message = new Td.Message
        {
            Id = 42, Date = 1000,
            Content = new Td.MessageDocument { Document = new Td.Document(), Caption = new Td.FormattedText("report") },
        };
        var chat = new Td.Chat { Id = -1, Title = "Group" };
        var text = new ClientMessage(message, new Td.User { FirstName = "Ann" }, null, chat);
        string date = string.Format("{0:dd.MM.yyyy HH:mm:ss}", message.ToDate());
        // The format is id - date - chat title : sender : text, with "File : " before a document's
        // caption.
        Assert.Equal($"42 - {date} - Group : Ann : File : report", text.ToString());
        Assert.Equal("report", text.Text);

        message.Content = new Td.MessagePhoto { Photo = new Td.Photo() };
        // Text reads the current content each time, so a photo with no caption gives "".
        Assert.Equal("", text.Text);
        Assert.True(text.IsFile);
        message.Content = new Td.MessageText { Text = new Td.FormattedText("hello") };
        Assert.Equal($"42 - {date} - Group : Ann : hello", text.ToString());
        // With no user given, From falls back to the chat title.
        Assert.Equal("Group", new ClientMessage(message, null, null, chat).From);
    }

    [Fact]
    public void FileLoggerRollsOverPastItsSize()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var handler = new FileLoggerHandler(new SimpleLoggerFormatter(), "test.log", dir, 2, 100);
        for (int i = 0; i < 20; i++)
            handler.Publish(new LogMessage(DateTime.Now, $"line {i:00} of the log"));

        string log = Path.Combine(dir, "test.log");
        // With these arguments, twenty lines roll over into exactly two backups, test.log.1 and
        // test.log.2.
        Assert.Equal(new[] { "test.log", "test.log.1", "test.log.2" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Contains("line 19", File.ReadAllText(log));
        Assert.True(new FileInfo(log).Length < 200);
        // The oldest backup no longer holds the first line, so content older than the second
        // backup is dropped.
        Assert.DoesNotContain("line 00", File.ReadAllText(log + ".2"));
    }
}
