using System.Security.Cryptography;

namespace BrameMex.AppKit.Downloads;

/// <summary>How far a download has come: bytes so far, and the whole size when the server said it (else 0).</summary>
public readonly record struct DownloadProgress(long Bytes, long Total)
{
    /// <summary>Percent done, 0 while the size is unknown.</summary>
    public int Percent => Total > 0 ? (int)(Bytes * 100 / Total) : 0;
}

/// <summary>Fetches a file to disk and checks it against the SHA-256 it should have.</summary>
public static class Downloader
{
    /// <summary>
    /// Large files can outlast any fixed timeout, so stopping is left to the token alone.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Streams <paramref name="url"/> into <paramref name="path"/>, reporting progress. A file whose SHA-256 is not
    /// <paramref name="sha256"/> is deleted and refused with an <see cref="InvalidDataException"/>, and so is a failed or stopped download.</summary>
    public static async Task Download(string url, string path, string sha256, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // GetFullPath gives a bare file name a folder to create. An existing folder is left as it
        // is.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        try
        {
            // Only the headers are awaited, so the body streams to disk and progress is reported
            // as it arrives.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A missing length gives 0, and Percent then stays 0.
            var total = response.Content.Headers.ContentLength ?? 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // The hash is taken from the same bytes written, so the file is never read
                    // back.
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    progress?.Report(new DownloadProgress(done, total));
                }
            }
            var got = Convert.ToHexString(hash.GetHashAndReset());
            // ToHexString gives upper case; ignoring case lets a lower-case expected hash match.
            if (!got.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"{Path.GetFileName(path)} is not the file expected (SHA-256 {got.ToLowerInvariant()}, not {sha256.ToLowerInvariant()})");
            }
        }
        catch
        {
            // The streams are closed by now. A partial, wrong, failed or cancelled file is
            // removed, and the original exception goes on.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>A size as whole megabytes, e.g. "41 MB".</summary>
    public static string Megabytes(long bytes) => $"{Math.Max(1, (long)Math.Round(bytes / 1_000_000.0))} MB";
}
