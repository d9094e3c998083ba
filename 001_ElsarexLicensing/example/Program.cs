// Reads a licence key as typed, activates it on this computer and frees the seat again:
//   dotnet run --project 001_ElsarexLicensing/example -- http://127.0.0.1:5080/ capt-xxxx-xxxx-xxxx-xxxx
using System.Security.Cryptography;
using System.Text;
using Elsarex.Licensing;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Elsarex.Licensing.Example <server address> <licence key>");
    return 2;
}

var key = LicenseKeyFormat.Normalize(args[1]);
if (key is null)
{
    Console.WriteLine($"'{args[1]}' is not a licence key.");
    return 1;
}
Console.WriteLine($"Licence key: {key}");

// This computer is known to the server by a hash of its name.
var machine = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
using var client = new LicenseClient(new Uri(args[0]), "Elsarex.Licensing.Example/1.0");
var result = await client.ActivateAsync(key, machine, Environment.MachineName, "1.0");
Console.WriteLine(result.Ok
    ? $"Activated for {result.Email} on plan {result.Plan}."
    : $"Not activated: {result.Error}.");
if (result.Error == ActivationError.Limit)
{
    Console.WriteLine($"All {result.Max} seats are taken by: {string.Join(", ", result.Computers!.Select(c => $"{c.Name ?? c.Id} (since {c.Since:d})"))}");
}

var freed = await client.DeactivateAsync(key, machine, result.Token ?? "");
Console.WriteLine(freed switch
{
    true => "Seat freed.",
    false => "The server freed no seat.",
    null => "The server could not be reached; try again.",
});
return 0;
