// STAND-IN for the license server: answers the program's v1/activate, v1/deactivate and v1/recheck
// requests on this machine's loopback address, on the port given as its argument, and refuses every
// one of them with a message. It issues no key and no activation file.
// Start: dotnet run --project stubs/LicenseServer -- PORT, then SHOPQUOTE_LICENSE_SERVER=http://127.0.0.1:PORT
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: LicenseServer PORT");
    return 1;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://{IPAddress.Loopback}:{port}/");
listener.Start();
Console.WriteLine($"License server stand-in on http://{IPAddress.Loopback}:{port}/ (refuses every request)");

while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url?.AbsolutePath.TrimEnd('/');
    var (status, message) = path switch
    {
        "/v1/activate" => (403, "This license server stand-in activates no key."),
        "/v1/deactivate" => (403, "This license server stand-in frees no seat."),
        "/v1/recheck" => (403, "This license server stand-in confirms no key."),
        _ => (404, "Unknown request.")
    };
    Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status}");
    var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = message }));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
