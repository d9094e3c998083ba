/*
 * Tests the license client against a local HTTP listener that returns one fixed status and body.
 * It covers key normalisation and the activation request, and maps each server answer to an
 * ActivationError. It also checks the seat-limit details, the outcome with no server, and
 * deactivation results.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Elsarex.Licensing;

namespace Elsarex.Tests;

public class LicensingTests
{
    /// <summary>
    /// A listener on 127.0.0.1 that answers every request with one status and body, and keeps the
    /// last request's path and body.
    /// </summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Server(HttpStatusCode status, string body)
        {
            Address = new Uri($"http://127.0.0.1:{FreePort()}/");
            _listener.Prefixes.Add(Address.ToString());
            _listener.Start();
            // Requests are served in the background one after another until Dispose closes the
            // listener; each records its path and body before answering.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    Request = (context.Request.Url!.AbsolutePath, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                    context.Response.StatusCode = (int)status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public Uri Address { get; }

        public (string Path, string Body) Request { get; private set; }

        public LicenseClient Client() => new(Address, "tests");

        public void Dispose() => _listener.Close();

        public static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port; the socket is released when the method
            // returns so the caller can bind that number.
            using var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            return ((IPEndPoint)socket.LocalEndpoint).Port;
        }
    }

    [Theory]
    [InlineData(" capt-abcd-efgh-jkmn-pqrs ", "CAPT-ABCD-EFGH-JKMN-PQRS")]
    [InlineData("CAPT-OOII-LLOO-1234-5678", "CAPT-0011-1100-1234-5678")]
    [InlineData("CAPT-ABCD-EFGH-JKMN-PQRU", null)]
    [InlineData("CAPX-ABCD-EFGH-JKMN-PQRS", null)]
    [InlineData("CAPT-ABCD-EFGH-JKMN", null)]
    [InlineData(null, null)]
    public void A_typed_key_is_read_into_its_one_shape(string? typed, string? key) =>
        Assert.Equal(key, LicenseKeyFormat.Normalize(typed));

    [Fact]
    public async Task Activation_gives_the_token_email_and_plan()
    {
        using var server = new Server(HttpStatusCode.OK, """{"token":"t1","license":{"email":"a@b.c","plan":"pro"}}""");
        using var client = server.Client();
        var result = await client.ActivateAsync("CAPT-ABCD-EFGH-JKMN-PQRS", "m1", "Desk", "2.0");

        Assert.Equal(new ActivationResult(ActivationError.None, "t1", "a@b.c", "pro"), result);
        Assert.True(result.Ok);
        // The request goes to /v1/activate with the four arguments as JSON fields key, machine,
        // computerName and version.
        Assert.Equal("/v1/activate", server.Request.Path);
        var sent = JsonDocument.Parse(server.Request.Body).RootElement;
        Assert.Equal(("CAPT-ABCD-EFGH-JKMN-PQRS", "m1", "Desk", "2.0"),
            (sent.GetProperty("key").GetString(), sent.GetProperty("machine").GetString(), sent.GetProperty("computerName").GetString(), sent.GetProperty("version").GetString()));
    }

    /// <summary>
    /// A 200 needs only a string token. A token of another type, an error code under the wrong
    /// status (revoked with 404) or a body that is not JSON count as Server. Email is null in every
    /// row, since the one row carrying it fails.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"token":"t1"}""", ActivationError.None)]
    [InlineData(HttpStatusCode.OK, """{"token":7,"license":{"email":"a@b.c"}}""", ActivationError.Server)]
    [InlineData(HttpStatusCode.NotFound, """{"error":"unknown_key"}""", ActivationError.UnknownKey)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"revoked"}""", ActivationError.Revoked)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"expired"}""", ActivationError.Expired)]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"bad_machine"}""", ActivationError.BadKey)]
    [InlineData(HttpStatusCode.NotFound, """{"error":"revoked"}""", ActivationError.Server)]
    [InlineData(HttpStatusCode.Forbidden, "not json", ActivationError.Server)]
    [InlineData(HttpStatusCode.Conflict, """{"error":"limit_reached"}""", ActivationError.Limit)]
    public async Task Each_answer_of_the_server_has_its_result(HttpStatusCode status, string body, ActivationError error)
    {
        using var server = new Server(status, body);
        using var client = server.Client();
        var result = await client.ActivateAsync("k", "m", null, "1");
        Assert.Equal(error, result.Error);
        Assert.Null(result.Email);
    }

    [Fact]
    public async Task At_the_seat_limit_the_seated_computers_come_back()
    {
        using var server = new Server(HttpStatusCode.Conflict,
            """{"error":"limit_reached","max":2,"computers":[{"id":"c1","name":"Desk","since":86400},{"id":"c2"}]}""");
        using var client = server.Client();
        var result = await client.ActivateAsync("k", "m", null, "1");

        // Limit also carries max and the seated computers: since is read as Unix seconds, an
        // absent name stays null and an absent since becomes the epoch.
        Assert.Equal((ActivationError.Limit, 2), (result.Error, result.Max));
        Assert.Equal([new Computer("c1", "Desk", DateTimeOffset.FromUnixTimeSeconds(86400)), new Computer("c2", null, DateTimeOffset.UnixEpoch)], result.Computers!);
    }

    [Fact]
    public async Task Without_a_server_activation_is_a_network_error_and_deactivation_unknown()
    {
        // Nothing listens on this freshly found port, so activation reports Network and
        // deactivation gives null, an unknown outcome.
        using var client = new LicenseClient(new Uri($"http://127.0.0.1:{Server.FreePort()}/"), "tests", TimeSpan.FromSeconds(5));
        Assert.Equal(new ActivationResult(ActivationError.Network), await client.ActivateAsync("k", "m", null, "1"));
        Assert.Null(await client.DeactivateAsync("k", "m", "a"));
    }

    /// <summary>
    /// Deactivation is true only for a 200 with freed true; freed false, an empty 200 or a 404 give
    /// false, and a 500 gives null.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"freed":true}""", true)]
    [InlineData(HttpStatusCode.OK, """{"freed":false}""", false)]
    [InlineData(HttpStatusCode.OK, "", false)]
    [InlineData(HttpStatusCode.NotFound, "", false)]
    [InlineData(HttpStatusCode.InternalServerError, "{}", null)]
    public async Task Deactivation_says_whether_the_server_freed_the_seat(HttpStatusCode status, string body, bool? freed)
    {
        using var server = new Server(status, body);
        using var client = server.Client();
        Assert.Equal(freed, await client.DeactivateAsync("k", "m", "a1"));
        Assert.Equal("/v1/deactivate", server.Request.Path);
    }
}
