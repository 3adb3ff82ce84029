/*
 * Checks how ClassProxy reads proxy.ini. Each test writes the file through Read, which then asks
 * for the proxy for a Telegram URL, and Dispose deletes the file afterwards. The tests cover
 * stored credentials, the [Telegram] section override and settings that give no proxy.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Telegram;
using Xunit;

public class ProxyTests : IDisposable
{
    private static readonly string Ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Automation Data", "Setting", "proxy.ini");

    private static ClassProxy.ProxyItem Read(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ini));
        File.WriteAllText(Ini, text);
        return new ClassProxy().GetWebProxy("https://core.telegram.org");
    }

    public void Dispose() => File.Delete(Ini);

    [Fact]
    public void ManualHttpProxyWithStoredCredentials()
    {
        // The password is stored as base64 of bytes protected with DPAPI for the current user, and
        // the username as plain base64; both come back decoded.
        string password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("s3cret"), null, DataProtectionScope.CurrentUser));
        string user = Convert.ToBase64String(Encoding.UTF8.GetBytes("proxyuser"));
        var proxy = Read($"[Main]\nManualProxy=1\nType=0\nAddress=127.0.0.1\nPort=3128\nAuthentication=1\nUsername={user}\nPassword={password}\n");
        Assert.True(proxy.IsHTTP);
        Assert.Equal("127.0.0.1", proxy.Address);
        Assert.Equal(3128, proxy.Port);
        Assert.True(proxy.Authentication);
        Assert.Equal("proxyuser", proxy.Username);
        Assert.Equal("s3cret", proxy.Password);
        // Unlike the stored password above, this value was not produced by ProtectedData.Protect,
        // and it reads back as an empty password.
        Assert.Equal("", Read("[Main]\nManualProxy=1\nPassword=bm90IGRwYXBp\n").Password);
    }

    [Fact]
    public void TelegramSectionOverridesOnlyWhenNotDefault()
    {
        const string main = "[Main]\nManualProxy=1\nType=0\nAddress=main.host\nPort=1\n";
        // A [Telegram] section with Default=0 replaces the [Main] settings, and Type=1 reads as
        // SOCKS.
        var own = Read(main + "[Telegram]\nDefault=0\nManualProxy=1\nType=1\nAddress=own.host\nPort=2\n");
        Assert.True(own.IsSOCKS);
        Assert.Equal("own.host", own.Address);
        // With Default=1, or with no Default key at all, the [Main] settings stay in force.
        Assert.Equal("main.host", Read(main + "[Telegram]\nDefault=1\nManualProxy=1\nType=1\nAddress=own.host\n").Address);
        Assert.Equal("main.host", Read(main + "[Telegram]\nManualProxy=1\nAddress=own.host\n").Address);
    }

    [Fact]
    public void UnknownTypeOrNoProxyGivesNull()
    {
        // Type=3 is not a known type and NoProxy=1 turns the proxy off; both give null.
        Assert.Null(Read("[Main]\nManualProxy=1\nType=3\nAddress=127.0.0.1\nPort=1\n"));
        Assert.Null(Read("[Main]\nNoProxy=1\n"));
    }
}
