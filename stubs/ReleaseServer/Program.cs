// Stand-in for the GitHub releases API, for runs and tests on this machine.
// Each subfolder of the releases folder is a release: its name is the tag, its files are the assets,
// and the subfolder written last is the latest.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

class Program
{
    static async Task Main(string[] args)
    {
        string releasesFolder = args[0];
        string prefix = args[1];

        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"Serving releases from {releasesFolder} at {prefix}");

        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            using HttpListenerResponse response = context.Response;
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            DirectoryInfo latest = new DirectoryInfo(releasesFolder).GetDirectories().OrderBy(d => d.LastWriteTimeUtc).LastOrDefault();
            string assetPath = parts.Length == 3 && parts[0] == "download" ? Path.Combine(releasesFolder, parts[1], parts[2]) : null;

            // Owner and repo are ignored, so every repository gets this release, whereas GitHub
            // gives 404 for an unknown one.
            if (parts.Length == 5 && parts[0] == "repos" && parts[3] == "releases" && parts[4] == "latest" && latest != null)
            {
                // Only tag_name and each asset's name and URL are sent, unlike GitHub's fuller
                // objects with id, size and more.
                var release = new
                {
                    tag_name = latest.Name,
                    assets = latest.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => new
                    {
                        name = f.Name,
                        browser_download_url = $"{prefix}download/{Uri.EscapeDataString(latest.Name)}/{Uri.EscapeDataString(f.Name)}"
                    })
                };
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(release);
                response.ContentType = "application/json";
                response.ContentLength64 = json.Length;
                await response.OutputStream.WriteAsync(json);
            }
            else if (assetPath != null && File.Exists(assetPath))
            {
                using FileStream file = File.OpenRead(assetPath);
                response.ContentLength64 = file.Length;
                await file.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
    }
}
