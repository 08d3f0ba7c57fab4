/*
 * Starts a local HttpListener that answers two requests with the same random 300,000-byte body,
 * then downloads it twice. The first download has the body's own SHA-256 and a progress sink, and
 * must write the exact bytes and report progress more than once, ending at 100 percent. The second
 * has a hash that does not match, and must throw an InvalidDataException naming SHA-256 and leave
 * no target file. SyncProgress hands each report straight to the list.
 */
using System.Net;
using System.Security.Cryptography;
using BrameMex.AppKit.Downloads;

namespace BrameMex.AppKit.Tests;

public class DownloaderTests
{
    [Fact]
    public async Task DownloadsWithProgressAndRefusesAnotherFile()
    {
        var body = RandomNumberGenerator.GetBytes(300_000);
        using var listener = new HttpListener();
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            // Exactly two requests are served, one for each Download call below; awaiting serving
            // at the end waits for both.
            for (var i = 0; i < 2; i++)
            {
                var context = await listener.GetContextAsync();
                // Setting ContentLength64 makes the response carry a Content-Length header instead
                // of being chunked.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var folder = Directory.CreateTempSubdirectory().FullName;
        var target = Path.Combine(folder, "model.zip");
        var reports = new List<DownloadProgress>();

        await Downloader.Download($"http://127.0.0.1:{port}/model.zip", target, Convert.ToHexString(SHA256.HashData(body)),
            new SyncProgress(reports.Add), CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(target));
        Assert.Equal(100, reports[^1].Percent);
        Assert.True(reports.Count > 1);

        var wrong = await Assert.ThrowsAsync<InvalidDataException>(() =>
            Downloader.Download($"http://127.0.0.1:{port}/model.zip", target, new string('0', 64), null, CancellationToken.None));
        Assert.Contains("SHA-256", wrong.Message);
        // The failed check removes the file at the target path, even though the first download had
        // written a good one there.
        Assert.False(File.Exists(target));
        await serving;
        // 41,205,931 bytes is 41.2 decimal megabytes, shown as 41 MB with no fraction.
        Assert.Equal("41 MB", Downloader.Megabytes(41_205_931));
    }

    private sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
