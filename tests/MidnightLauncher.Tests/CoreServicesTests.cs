/*
 * Tests three core pieces. ServicesClient is run against an HttpListener on a free loopback port.
 * MicrosoftAuth's redirect parsing is checked without any network. PieceUpdate's wait for the
 * previous launcher process and its restart log are checked against a real child process and a
 * temporary folder. The HTTP test runs a server task that answers exactly three requests and
 * records the method, path, Authorization header and body of each. The test awaits that task after
 * the client calls, so the recorded lines are complete before they are checked.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;

namespace MidnightLauncher.Tests;

/// <summary>The core classes the app calls: the services client, sign-in's address check, the update handoff.</summary>
public sealed class CoreServicesTests
{
    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port. The listener is then stopped so that
        // HttpListener can take the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task ServicesClientSendsTokenBodyAndRaisesServiceErrors()
    {
        var port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var seen = new List<string>();
        var serve = Task.Run(async () =>
        {
            // There are three iterations, one for each client call below, so the serve task
            // finishes after the third request and awaiting it completes.
            for (var i = 0; i < 3; i++)
            {
                var c = await http.GetContextAsync();
                var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                seen.Add($"{c.Request.HttpMethod} {c.Request.Url!.PathAndQuery} {c.Request.Headers["Authorization"]} {body}");
                // Any path other than the two known routes gets a 409 with a code and a message,
                // and that is how the OpenDirectAsync request is answered.
                var (status, answer) = c.Request.Url.AbsolutePath switch
                {
                    "/friends" => (200, """{"friends":[{"uuid":"u1","name":"Ann","presence":{"status":"online"}}],"incoming":[],"outgoing":[],"blocked":[]}"""),
                    "/friends/requests/u2" => (204, ""),
                    _ => (409, """{"code":"blocked","message":"You blocked them."}"""),
                };
                c.Response.StatusCode = status;
                // The header value 7 is expected to come back as RetryAfter 7 on the exception.
                if (status == 409) c.Response.AddHeader("Retry-After", "7");
                var bytes = Encoding.UTF8.GetBytes(answer);
                await c.Response.OutputStream.WriteAsync(bytes);
                c.Response.Close();
            }
        });

        // The base url is given without a trailing slash, and the assertion shows BaseUrl adds
        // one.
        var client = new ServicesClient($"http://127.0.0.1:{port}", "tok");
        Assert.Equal($"http://127.0.0.1:{port}/", client.BaseUrl);
        var friends = await client.FriendsAsync();
        Assert.Equal("Ann", Assert.Single(friends.Friends).Name);
        await client.SendFriendRequestAsync("u2");
        var error = await Assert.ThrowsAsync<ServicesException>(() => client.OpenDirectAsync("u3"));
        Assert.Equal((409, "blocked", "You blocked them.", 7), (error.Status, error.Code, error.Message, error.RetryAfter));
        await serve;
        // A GET sends an empty body, so the recorded line ends in the separating space. The POST
        // body is JSON and starts with a brace.
        Assert.Equal("GET /friends Bearer tok ", seen[0]);
        Assert.StartsWith("POST /friends/requests/u2 Bearer tok {", seen[1]);
    }

    [Fact]
    public void SignInCodeIsTakenOnlyFromThisAttemptsRedirect()
    {
        var auth = new MicrosoftAuth(new LauncherSettings(), null!);
        // Each request carries an S256 code challenge and a state value, and CodeFrom checks that
        // state when the redirect comes back.
        var request = auth.CreateRequest(auth.EmbeddedRedirect);
        Assert.Contains("code_challenge_method=S256", request.Url);
        Assert.Contains("state=" + request.State, request.Url);

        // A code is returned only when the address starts with this request's redirect and its
        // state matches. Another host or a foreign state gives null. An error parameter with the
        // right state throws cancellation instead.
        Assert.Equal("abc", MicrosoftAuth.CodeFrom(request, $"{request.Redirect}?code=abc&state={request.State}"));
        Assert.Null(MicrosoftAuth.CodeFrom(request, "https://login.live.com/somewhere?code=abc&state=" + request.State));
        Assert.Null(MicrosoftAuth.CodeFrom(request, $"{request.Redirect}?code=abc&state=other"));
        Assert.Throws<OperationCanceledException>(() =>
            MicrosoftAuth.CodeFrom(request, $"{request.Redirect}?error=access_denied&state={request.State}"));
    }

    [Fact]
    public void UpdatedLauncherWaitsForThePreviousOneAndLogs()
    {
        // The sleep command gives a short-lived child process whose id is passed after AfterFlag.
        using var previous = Process.Start(new ProcessStartInfo("sleep", "0.3") { UseShellExecute = false })!;
        var started = Stopwatch.StartNew();
        // WaitForPrevious reads the pid that follows AfterFlag, waits for that process to exit and
        // returns the pid. Without the flag it returns null.
        Assert.Equal(previous.Id, PieceUpdate.WaitForPrevious(["--data-dir", "x", PieceUpdate.AfterFlag, previous.Id.ToString()]));
        Assert.True(previous.HasExited);
        // The child exits after 0.3 seconds, so the ten-second bound only catches a hang.
        Assert.True(started.ElapsedMilliseconds < 10_000);
        Assert.Null(PieceUpdate.WaitForPrevious(["--data-dir", "x"]));

        var logs = Directory.CreateTempSubdirectory("midnight-log-").FullName;
        // Two writes that both end up in restart.log show that the log is appended to, not
        // replaced.
        PieceUpdate.WriteRestartLog(logs, "one\n");
        PieceUpdate.WriteRestartLog(logs, "two\n");
        Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(logs, "restart.log")));
        Directory.Delete(logs, true);
    }
}
