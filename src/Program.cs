/*
 * Checks the latest release of a fixed repository through the GitHub releases API and compares its
 * tag with the version stored in version.txt in the working directory. If the remote version is
 * newer, or either version cannot be parsed, the release's first asset is streamed into that
 * directory. A downloaded .zip is then extracted over the existing files and deleted. All the work
 * runs in order in Main with one shared HttpClient, and only the version check's early return
 * skips the download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

class Program
{
    private const string Owner = "ValteNex";
    private const string Repo = "ValteNex-Racer";
    /// <summary>
    /// The base URL can be overridden with the GITHUB_API_URL environment variable; the
    /// latest-release endpoint returns JSON holding tag_name and an assets array.
    /// </summary>
    private static readonly string ApiUrl = $"{Environment.GetEnvironmentVariable("GITHUB_API_URL") ?? "https://api.github.com"}/repos/{Owner}/{Repo}/releases/latest";

    static async Task Main()
    {
        string currentDirectory = Directory.GetCurrentDirectory();
        string exePath = Path.Combine(currentDirectory, "DD Racer.exe");
        string versionFile = Path.Combine(currentDirectory, "version.txt");

        // A missing version file counts as 0.0.0, so any parseable remote version is newer and the
        // update goes ahead.
        string currentVersion = File.Exists(versionFile) ? File.ReadAllText(versionFile) : "0.0.0";

        using HttpClient client = new HttpClient();
        // The GitHub API rejects requests that carry no User-Agent header.
        client.DefaultRequestHeaders.Add("User-Agent", "C# Update Client");

        Console.WriteLine("Checking updates...");
        string jsonString = await client.GetStringAsync(ApiUrl);
        using JsonDocument doc = JsonDocument.Parse(jsonString);
        
        var assets = doc.RootElement.GetProperty("assets");
        if (assets.GetArrayLength() == 0)
        {
            Console.WriteLine("ERROR: Release has no assets.");
            return;
        }

        string latestTag = doc.RootElement.GetProperty("tag_name").GetString();
        // Only the first asset is used; any other assets in the release are ignored.
        var firstAsset = assets[0];
        string downloadUrl = firstAsset.GetProperty("browser_download_url").GetString();
        string fileName = firstAsset.GetProperty("name").GetString();

        // Every v is removed, not only a leading one, so "v1.2.3" becomes "1.2.3" before parsing.
        string cleanCurrent = currentVersion.Replace("v", "", StringComparison.OrdinalIgnoreCase).Trim();
        string cleanRemote = latestTag.Replace("v", "", StringComparison.OrdinalIgnoreCase).Trim();

        try
        {
            Version vCurrent = new Version(cleanCurrent);
            Version vRemote = new Version(cleanRemote);

            // Version compares components numerically, so remote 1.10 beats local 1.9, which a
            // plain string comparison would not.
            if (vRemote > vCurrent)
            {
                Console.WriteLine($"Update available! Local: {vCurrent}, Remote: {vRemote}");
            }
            else
            {
                Console.WriteLine($"No update required. ({vCurrent}).");
                return;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
        {
            Console.WriteLine($"Version format unknown! Local: {cleanCurrent}, Remote: {cleanRemote} ");
        }

        Console.WriteLine($"Version found: {latestTag}. downloading {fileName}...");

        string filePath = Path.Combine(currentDirectory, fileName);
        using (var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var totalBytes = response.Content.Headers.ContentLength;

            using (var downloadStream = await response.Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                byte[] buffer = new byte[8192];
                long totalReadBytes = 0;
                int readBytes;
                
                while ((readBytes = await downloadStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, readBytes);
                    totalReadBytes += readBytes;

                    if (totalBytes.HasValue)
                    {
                        // Example: 4,194,304 of 8,388,608 bytes gives 50.0% (4 Mb / 8 Mb), and the
                        // Mb figures round down through integer division.
                        double percentage = ((double)totalReadBytes / totalBytes.Value) * 100;
                        Console.Write($"\rProgress: {percentage:F1}% ({totalReadBytes / 1024 / 1024} Mb / {totalBytes.Value / 1024 / 1024} Mb)");
                    }
                    else
                    {
                        Console.Write($"\rDownloaded: {totalReadBytes / 1024 / 1024} Mb");
                    }
                }
                Console.WriteLine("\nDownload completed!");
            }
        }

        if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("Unpacking...");
            try
            {
                // Passing true overwrites files already in the working directory; the archive is
                // deleted only when extraction succeeds, so a failed unpack leaves it in place.
                ZipFile.ExtractToDirectory(filePath, currentDirectory, true);
                Console.WriteLine("Successfully unpacked!");
                File.Delete(filePath); 
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unpacking error: {ex.Message}");
            }
        }
    }
}
