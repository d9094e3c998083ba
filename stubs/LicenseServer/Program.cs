// A stand-in for the licence server, which lies outside this project. It listens on the loopback
// address given on its command line and refuses everything: an activation gets 404 "unknown_key",
// a deactivation 404. It holds no keys and makes none.
//   dotnet run --project stubs/LicenseServer -- http://127.0.0.1:5080/
using System.Net;
using System.Text;

if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out var address) || !address.IsLoopback)
{
    Console.Error.WriteLine("usage: Elsarex.Stubs.LicenseServer http://127.0.0.1:PORT/");
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add(address.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
listener.Start();
Console.WriteLine($"Licence server stand-in on {address}; it refuses every request.");
while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url?.AbsolutePath ?? "";
    var body = context.Request.HttpMethod == "POST" && path.EndsWith("/v1/activate") ? "{\"error\":\"unknown_key\"}" : "{}";
    Console.WriteLine($"{context.Request.HttpMethod} {path} -> 404 {body}");
    context.Response.StatusCode = 404;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
    context.Response.Close();
}
