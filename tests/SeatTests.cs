/*
 * Starts a seat service built from stubs/seat as a local process, once for all SeatTests through
 * xUnit's class fixture, and points Seat at it with the VELVIVEL_SEAT_URL environment variable.
 * The tests drive Seat's login, refusal and token refresh, and the window's login button, against
 * that process. They also read the session.json that Seat keeps in Lang.Folder(). The URL and that
 * file are shared by the whole process, so a test that changes either one puts the fixture's value
 * back or starts from a known file.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace VelviVel.Tests;

/// <summary>
/// Builds and starts the seat service's stand-in (stubs/seat) on a loopback port, and points Seat
/// at it through VELVIVEL_SEAT_URL.
/// </summary>
public sealed class SeatService : IDisposable
{
    public const int Port = 5079;
    readonly Process process;

    public SeatService()
    {
        var root = Help.Root();
        var output = Path.Combine(Path.GetTempPath(), "velvivel-seat");
        // A failed build fails the fixture, with the build log as the assertion message.
        var build = Help.Run("dotnet", $"build \"{Path.Combine(root, "stubs", "seat")}\" -o \"{output}\"");
        Assert.True(build.Code == 0, build.Output);
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(output, "SeatService.dll")}\" {Port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Polls up to 100 times at 100 ms, about ten seconds; the first accepted TCP connection
        // ends the wait, and if none comes the constructor goes on without failing.
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", Port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("VELVIVEL_SEAT_URL", $"http://127.0.0.1:{Port}");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VELVIVEL_SEAT_URL", null);
        process.Kill();
    }
}

public class SeatTests : IClassFixture<SeatService>
{
    /// <summary>
    /// Read fresh on every access, so it shows what Seat last wrote.
    /// </summary>
    static string Session => File.ReadAllText(Path.Combine(Lang.Folder(), "session.json"));

    [Fact]
    public async Task LoginAsksForACodeThenSignsInWithoutASeat()
    {
        var seat = new Seat();
        // An empty code gets need-code; with a code the login succeeds with code buy while Allowed
        // stays false, which means signed in without a seat.
        Assert.Equal("need-code", (await seat.Login("ann", "pw", "")).Code);
        var result = await seat.Login("ann", "pw", "123456");
        Assert.True(result.Ok);
        Assert.Equal("buy", result.Code);
        Assert.False(seat.Allowed);
        Assert.StartsWith("ep.", seat.Token);
        // A new Seat's Load reads back the token and name that the login saved.
        var kept = new Seat();
        kept.Load();
        Assert.Equal((seat.Token, "ann"), (kept.Token, kept.Name));
    }

    [Fact]
    public async Task RefusedLoginKeepsNoToken()
    {
        var seat = new Seat();
        var result = await seat.Login("ann", "", "123456");
        Assert.False(result.Ok);
        Assert.Equal("denied", result.Code);
        Assert.Equal("", seat.Token);
    }

    [Fact]
    public async Task UnknownTokenIsSignedOutAndTheClearedSessionSaved()
    {
        // Refresh with a token the service does not know clears both fields and saves the session
        // with an empty token.
        var seat = new Seat { Token = "ep.unknown", Name = "old" };
        await seat.Refresh();
        Assert.Equal(("", ""), (seat.Token, seat.Name));
        Assert.Contains("\"token\":\"\"", Session);
    }

    [Fact]
    public void LoginButtonRunsTheCodeRoundAndPaidToolsStayLocked()
    {
        Directory.CreateDirectory(Lang.Folder());
        // Removes any kept session so the window starts signed out.
        File.Delete(Path.Combine(Lang.Folder(), "session.json"));
        using var form = Help.Window(Help.Pdf("Locked"));
        // The first sign-in form is answered without a code, the second with the code 424242.
        Help.Answer(form, () => Help.Click(form, "login"), Help.Fill(Lang.T("signIn"), "dee", "pw"), Help.Fill(Lang.T("signIn"), "dee", "pw", "424242"));
        Assert.Equal(Lang.T("needSeat"), Help.Status(form));
        string shown = null;
        // Clicking login again while signed in shows the signKept message.
        Help.Answer(form, () => Help.Click(form, "login"), Help.Message(text => shown = text));
        Assert.Equal(Lang.T("signKept"), shown);
        using (var again = Help.Window(null)) Assert.Equal("dee", Help.Get<Seat>(again, "seat").Name);
        // A paid tool without a seat: the sign-in question, then needSeat, and nothing is armed.
        Help.Answer(form, () => Help.Click(form, "stamp"), dialog => dialog.Close());
        Assert.Equal(Lang.T("needSeat"), Help.Status(form));
        Assert.Equal("", Help.Get<string>(form, "mode"));
    }

    [Fact]
    public async Task UnreachableServiceIsBusy()
    {
        // Restored in finally so the other tests of the class reach the fixture's service again.
        Environment.SetEnvironmentVariable("VELVIVEL_SEAT_URL", "http://127.0.0.1:9");
        try { Assert.Equal("busy", (await new Seat().Login("ann", "pw", "1")).Code); }
        finally { Environment.SetEnvironmentVariable("VELVIVEL_SEAT_URL", $"http://127.0.0.1:{SeatService.Port}"); }
    }
}
