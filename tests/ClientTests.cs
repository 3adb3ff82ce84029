/*
 * Tests ClassClient sign-in and messaging. SignIn starts CreateConnection on a worker task and
 * then answers each dialog it raises, in order, with a phone number, a code and an optional
 * password. The Accounts fixture signs in two sessions once for the class, so every test shares
 * them. For that reason each test consumes the messages it causes through Until. Until polls a
 * getter every 50 ms and returns null once about 10 seconds have passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telegram;
using Xunit;

/// <summary>Alice and Bob (who has a password) signed in once, for the tests that use both.</summary>
public class Accounts
{
    public readonly ClassClient Alice = ClientTests.SignIn("alice", "+1 555 0101", "11111");
    public readonly ClassClient Bob = ClientTests.SignIn("bob", "+1 555 0102", "22222", "secret");
}

public class ClientTests : IClassFixture<Accounts>
{
    private readonly ClassClient Alice, Bob;

    public ClientTests(Accounts accounts)
    {
        Alice = accounts.Alice;
        Bob = accounts.Bob;
    }

    /// <summary>Connects and answers each dialog in turn; each answer is a phone, code or password.</summary>
    internal static ClassClient SignIn(string session, params string[] answers)
    {
        var client = new ClassClient();
        // CreateConnection runs on a task because it blocks until this thread has answered the
        // dialogs.
        var connect = Task.Run(() => client.CreateConnection(session, 30));
        foreach (string answer in answers)
            Dialogs.Answer(Dialogs.Next(), answer);
        // Reading Result waits for the connection to finish; the result's text serves as the
        // failure message.
        Assert.False(connect.Result.IsError, connect.Result.ToString());
        return client;
    }

    private static T Until<T>(Func<T> get) where T : class
    {
        var watch = Stopwatch.StartNew();
        T value;
        while ((value = get()) == null && watch.Elapsed.TotalSeconds < 10)
            Thread.Sleep(50);
        return value;
    }

    [Fact]
    public void SignInRepeatsAWrongCodeAndCancelEnds()
    {
        // The wrong code 00000 is answered first, another dialog follows, and 33333 completes the
        // sign-in.
        var carol = SignIn("carol", "+1 555 0103", "00000", "33333");
        Assert.True(carol.IsConnected);

        var cancelled = new ClassClient();
        var connect = Task.Run(() => cancelled.CreateConnection("cancelled", 30));
        // Cancelling the first dialog makes CreateConnection return an error and leaves the client
        // disconnected.
        Dialogs.Cancel(Dialogs.Next());
        Assert.True(connect.Result.IsError);
        Assert.False(cancelled.IsConnected);
    }

    [Fact]
    public void ChatsListTheGroupAndPrivateChats()
    {
        Assert.NotNull(Until(() => Alice.GetChats().FirstOrDefault(c => c.Title == "Project team" && !c.IsPrivate)));
        Assert.False(Bob.SendText("alice", "hello").IsError);
        // The private chat with user 1002 appears only after that user has written.
        var chat = Until(() => Alice.GetChats().FirstOrDefault(c => c.IsPrivate && c.UserId == 1002));
        Assert.Equal("bob", chat.UserName);
        // The phone number is stored as digits only, with no + and no spaces.
        Assert.Equal("15550102", chat.PhoneNumber);
        Assert.NotNull(Until(Alice.GetReceivedMessage));
    }

    [Fact]
    public void SendTextByEachKindOfDestination()
    {
        // A numeric id, a bare username, an @username, a phone number and a display title must all
        // reach the same user.
        foreach (string destination in new[] { "1002", "bob", "@bob", "+1 555 0102", "Bob Jones" })
        {
            var sent = Alice.SendText(destination, "to " + destination);
            Assert.Equal("to " + destination, ((ClientMessage)sent.Message).Text);
            var message = Until(Bob.GetReceivedMessage);
            Assert.Equal("to " + destination, message.Text);
            Assert.Equal("Alice Smith", message.From);
            Assert.Equal("Bob Jones", message.To);
            Assert.Equal("Alice Smith", message.Title);
        }

        Assert.False(Alice.SendText("Project team", "to all").IsError);
        var group = Until(Bob.GetReceivedMessage);
        Assert.Equal("to all", group.Text);
        Assert.Equal("Project team", group.Title);
        // A group message carries the group as Title and an empty To.
        Assert.Equal("", group.To);

        Assert.True(Alice.SendText("nobody", "lost").IsError);
    }

    [Fact]
    public void SendFileAndDownloadIt()
    {
        string source = Path.GetTempFileName();
        File.WriteAllBytes(source, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        Assert.False(Alice.SendFile("bob", source).IsError);
        var message = Until(Bob.GetReceivedMessage);
        Assert.True(message.IsFile && message.IsDocument);

        string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "copy.bin");
        Assert.False(Bob.DownloadFile(message, target).IsError);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));

        Alice.SendText("bob", "no file");
        // A message that has no file cannot be downloaded.
        Assert.True(Bob.DownloadFile(Until(Bob.GetReceivedMessage), target).IsError);
    }

    [Fact]
    public void CloseConnectionDisconnects()
    {
        // The phone number is given here as bare digits.
        var carol = SignIn("carol-close", "15550103", "33333");
        carol.CloseConnection();
        Assert.False(carol.IsConnected);
    }
}
