// Stand-in for Lemon Squeezy's licence server (the License API's activate, validate and deactivate),
// for the tests only. It listens on 127.0.0.1 at a free port and always refuses: every call gets
// status 400 and an error that names the licence key it was sent.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace VELSANOR;

internal sealed class LemonSqueezyStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    public LemonSqueezyStandIn()
    {
        BaseAddress = new Uri($"http://127.0.0.1:{GetFreePort()}/v1/licenses/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _serving = ServeAsync();
    }

    /// <summary>
    /// The address to give LemonSqueezyActivationService.ApiBaseAddress.
    /// </summary>
    public Uri BaseAddress { get; }

    /// <summary>
    /// A port that was free a moment ago, for the stand-in or for a test that needs nothing to
    /// listen there.
    /// </summary>
    public static int GetFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            await RefuseAsync(context);
        }
    }

    private static async Task RefuseAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());

        // Each call answers with its own result member set to false, as the License API does.
        var resultMember = context.Request.Url!.Segments[^1] switch
        {
            "activate" => "activated",
            "validate" => "valid",
            "deactivate" => "deactivated",
            _ => null
        };

        var response = context.Response;
        if (resultMember is null || context.Request.HttpMethod != "POST")
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }

        var answer = new Dictionary<string, object?>
        {
            [resultMember] = false,
            ["error"] = $"license_key not found: {form["license_key"]}"
        };

        var body = JsonSerializer.SerializeToUtf8Bytes(answer);
        response.StatusCode = 400;
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _serving.Wait(TimeSpan.FromSeconds(5));
    }
}
