/*
 * Tests FlaskAPIClient end to end against an in-process Server on a free loopback port, and also
 * runs the built console program against that same server. xUnit creates a new instance for each
 * test, so every test starts with a fresh server that has no users, codes or tokens. The helpers
 * Code and Register request a code, read it back through SentCode and register with it. Several
 * tests also show that the client keeps the token from its last successful login and sends it with
 * later queries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using AccountServer;
using UART配置软件;
using Xunit;

/// <summary>FlaskAPIClient's jobs against the account service stand-in, started in-process on a free loopback port.</summary>
public class AccountTests
{
    private readonly string url;
    private readonly Server server;
    private readonly FlaskAPIClient client;

    public AccountTests()
    {
        // Binding port 0 asks the OS for a free port, which is read from LocalEndpoint; the probe
        // then releases the port so the Server's HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // HttpListener prefixes must end with "/", so the slash is added here, while the client
        // gets the address without it.
        server = new Server(url + "/");
        server.Start();
        client = new FlaskAPIClient(url);
    }

    /// <summary>Requests a code for the phone and returns the one the stand-in sent.</summary>
    private async Task<string> Code(string phone)
    {
        // Asserting success first makes a failed request fail the test here, instead of passing on
        // the null that SentCode gives for a phone with no code.
        Assert.True((await client.RequestVerificationCodeAsync(phone)).Suc);
        return server.SentCode(phone);
    }

    /// <summary>
    /// Uses the password "pw", which the login tests rely on. It returns the code so tests can
    /// reuse it for later calls that need a verification code.
    /// </summary>
    private async Task<string> Register(string username, string phone)
    {
        var code = await Code(phone);
        Assert.True((await client.RegisterAsync(username, "pw", phone, code)).Suc);
        return code;
    }

    [Fact]
    public async Task VerificationCodeAndRegister()
    {
        var code = await Register("alice", "100");
        Assert.Matches("^[0-9]{6}$", code);
        // The same name, phone and code are reused, and the test expects the username-conflict
        // message rather than the phone one.
        var again = await client.RegisterAsync("alice", "pw", "100", code);
        Assert.False(again.Suc);
        Assert.Contains("用户名已存在", again.Message);
    }

    [Fact]
    public async Task PasswordLogins()
    {
        await Register("alice", "100");
        Assert.True((await client.LoginAsync("alice", "pw")).Suc);
        Assert.False((await client.LoginAsync("alice", "bad")).Suc);
        var login = await client.LoginWithUsernameAsync("alice", "pw");
        // Comparing (Suc, Message) as one tuple checks both the flag and the text the client
        // reports on success.
        Assert.Equal((true, "登录成功"), (login.Suc, login.Message));
        Assert.NotNull(login.Token);
        Assert.False((await client.LoginWithUsernameAsync("alice", "bad")).Suc);
    }

    [Fact]
    public async Task PhoneLogin()
    {
        var code = await Register("alice", "100");
        var login = await client.LoginWithPhoneNumberAsync("100", code);
        // The phone login result exposes Success, not Suc as the other login methods do.
        Assert.True(login.Success);
        Assert.NotNull(login.Token);
    }

    [Fact]
    public async Task UsernameByPhone()
    {
        await Register("alice", "100");
        // The result is a (success, username) pair, so it is compared directly with a tuple.
        Assert.Equal((true, "alice"), await client.GetUsernameByPhoneNumberAsync("100"));
        Assert.False((await client.GetUsernameByPhoneNumberAsync("999")).Success);
    }

    [Fact]
    public async Task UsernameChange()
    {
        var code = await Register("alice", "100");
        Assert.True((await client.UpdateUsernameByPhoneAsync("100", "bob", code)).Success);
        Assert.Equal((true, "bob"), await client.GetUsernameByPhoneNumberAsync("100"));
        // After the rename, the original password still works under the new name.
        Assert.True((await client.LoginAsync("bob", "pw")).Suc);
    }

    [Fact]
    public async Task PasswordReset()
    {
        var code = await Register("alice", "100");
        Assert.Equal((true, "Password reset successfully"), await client.ResetPasswordAsync("100", code, "new"));
        Assert.False((await client.LoginAsync("alice", "pw")).Suc);
        Assert.True((await client.LoginAsync("alice", "new")).Suc);
    }

    [Fact]
    public async Task ResetByEmail()
    {
        await Register("a@example.com", "100");
        Assert.True((await client.RequestPasswordResetAsync("a@example.com")).Suc);
        Assert.False((await client.RequestPasswordResetAsync("b@example.com")).Suc);
    }

    [Fact]
    public async Task QueryFieldNeedsLogin()
    {
        await Register("alice", "100");
        // With no login yet the client has no token, and QueryFieldAsync returns text starting
        // "Error: " instead of throwing.
        Assert.StartsWith("Error: ", await client.QueryFieldAsync("users", "username", "alice", "phone_number"));
        // A successful LoginAsync leaves its token in the client, and the next QueryFieldAsync
        // sends it.
        await client.LoginAsync("alice", "pw");
        // The query result is the raw JSON body of the reply.
        Assert.Equal("{\"phone_number\":\"100\"}", await client.QueryFieldAsync("users", "username", "alice", "phone_number"));
    }

    [Fact]
    public async Task Devices()
    {
        await Register("alice", "100");
        Assert.False((await client.VerifyDeviceForUserAsync("alice", "D1")).Suc);
        Assert.True((await client.AddDeviceToUserAsync("alice", "D1")).Suc);
        Assert.True((await client.VerifyDeviceForUserAsync("alice", "D1")).Suc);
        Assert.False((await client.AddDeviceToUserAsync("alice", "D1")).Suc);
        // Restoring a device the user does not have adds it, which is why the verify on the next
        // line passes.
        Assert.True((await client.RestoreDeviceAsync("alice", "D2")).Suc);
        Assert.True((await client.VerifyDeviceForUserAsync("alice", "D2")).Suc);
    }

    [Fact]
    public async Task FailedLoginKeepsEarlierToken()
    {
        await Register("alice", "100");
        await client.LoginAsync("alice", "pw");
        // Neither this failed password login nor the failed phone-code login below may replace or
        // clear the token from the line above; the query at the end proves the token is still in
        // place.
        Assert.False((await client.LoginAsync("alice", "bad")).Suc);
        Assert.False((await client.LoginWithPhoneNumberAsync("100", "wrong")).Success);
        Assert.Equal("{\"username\":\"alice\"}", await client.QueryFieldAsync("users", "phone_number", "100", "username"));
    }

    [Fact]
    public async Task NoServerGivesConnectionMessageAndRestoreDeviceThrows()
    {
        // Nothing listens on loopback port 1, so the connection is refused.
        var offline = new FlaskAPIClient("http://127.0.0.1:1");
        // LoginAsync turns a connection failure into (false, message), while RestoreDeviceAsync
        // lets HttpRequestException escape.
        Assert.Equal((false, "无法连接到服务器，请检查您的网络连接或服务器状态。"), await offline.LoginAsync("alice", "pw"));
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.RestoreDeviceAsync("alice", "D1"));
    }

    [Fact]
    public async Task ProgramRunsTypedCommandsAgainstServerUrl()
    {
        // A fresh folder gets the exe, its JSON library and a config in which the default address
        // is replaced with this test's url.
        var dir = UpdaterTests.NewDir();
        File.Copy(Path.Combine(UpdaterTests.BinDir, "UART配置软件.exe"), Path.Combine(dir, "UART配置软件.exe"));
        File.Copy(Path.Combine(UpdaterTests.BinDir, "Newtonsoft.Json.dll"), Path.Combine(dir, "Newtonsoft.Json.dll"));
        var config = File.ReadAllText(Path.Combine(UpdaterTests.BinDir, "UART配置软件.exe.config"));
        File.WriteAllText(Path.Combine(dir, "UART配置软件.exe.config"), config.Replace("http://127.0.0.1:5000", url));
        // Registering before the process starts is what lets its first login succeed.
        await Register("alice", "100");

        // The five lines are: a login; a query that depends on the token the program's own client
        // kept; a register whose double space makes the username empty; a login missing its
        // password; and an unknown command.
        var output = UpdaterTests.Run(Path.Combine(dir, "UART配置软件.exe"), "",
            "LoginWithUsername alice pw\nQueryField users username alice phone_number\nRegister  pw 101 1\nLogin alice\nNoSuch\n");

        // RemoveEmptyEntries drops the empty piece after the final newline, so exactly one entry
        // remains per command.
        var lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(5, lines.Length);
        Assert.StartsWith("(True, 登录成功, ", lines[0]);
        Assert.Equal("{\"phone_number\":\"100\"}", lines[1]);
        // For a failed register, the message is the server's JSON body as received.
        Assert.Equal("(False, {\"message\":\"字段不能为空\"})", lines[2]);
        // "Login alice" has no words[2], so the exception is caught and printed.
        Assert.StartsWith("发生了一个错误: ", lines[3]);
        Assert.Equal("发生了一个错误: 未知命令 NoSuch", lines[4]);
    }
}
