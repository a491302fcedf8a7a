// Stand-in for the SyvaLor release server (surum.example), which can't be had here. An
// HttpListener on a loopback port that it picks itself serves one folder:
//   v1/surum          the JSON that ManifestJson reads, for the package zip in the folder
//                     (SyvaLor-2.5.0.zip gives 2.5.0; size and sha256 come from the file)
//   v1/kod            401 for every code: the installation code is the product's licence check,
//                     and a licence stand-in always refuses
//   v1/paket/{dosya}  the file's bytes; 404 for a name the folder doesn't hold
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanvonex.Setup.Stubs;

public sealed class SurumServer : IDisposable
{
    private readonly string Folder_;
    private readonly HttpListener Listener_ = new();

    /// <summary>Starts serving the folder at once; Dispose stops it.</summary>
    public SurumServer(string Folder)
    {
        Folder_ = Folder;
        var Probe = new TcpListener(IPAddress.Loopback, 0);
        Probe.Start();
        var Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
        Probe.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{Port}/");
        Listener_.Prefixes.Add(BaseAddress.ToString());
        Listener_.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    public void Dispose() => Listener_.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext Context;
            try
            {
                Context = await Listener_.GetContextAsync();
            }
            catch (Exception E) when (E is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => AnswerAsync(Context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext Context)
    {
        var Response = Context.Response;
        var Route = Context.Request.Url!.AbsolutePath;
        try
        {
            if (Route == "/v1/surum" && Directory.GetFiles(Folder_, "*.zip").FirstOrDefault() is { } Zip)
            {
                var Name = Path.GetFileName(Zip);
                var Version = Path.GetFileNameWithoutExtension(Zip).Split('-')[^1];
                var Body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                {
                    ["surum"] = Version,
                    ["dosya"] = Name,
                    ["boyut"] = new FileInfo(Zip).Length,
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Zip))),
                });
                Response.ContentType = "application/json";
                await Response.OutputStream.WriteAsync(Body);
            }
            else if (Route == "/v1/kod")
            {
                Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            }
            else if (Route.StartsWith("/v1/paket/", StringComparison.Ordinal)
                     && Path.Combine(Folder_, Path.GetFileName(Uri.UnescapeDataString(Route["/v1/paket/".Length..]))) is var File_
                     && File.Exists(File_))
            {
                Response.ContentType = "application/zip";
                Response.ContentLength64 = new FileInfo(File_).Length;
                await using var Stream = File.OpenRead(File_);
                await Stream.CopyToAsync(Response.OutputStream);
            }
            else
            {
                Response.StatusCode = (int)HttpStatusCode.NotFound;
            }
        }
        finally
        {
            Response.Close();
        }
    }
}
