/*
 * Streams an HTTP resource to a local file while reporting percent progress. DownloadFileAsync
 * reads the headers first and throws on a non-success status. It then copies the body in 80 KB
 * chunks into a newly created file, reporting progress only when the server gave a positive
 * Content-Length.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SeltaFen.Service
{
    public static class Downloader
    {
        private static readonly HttpClient _client = new HttpClient
        {
            // 5 минут: для загрузки архивов ProgramUpdate/PluginUpdate.
            Timeout = TimeSpan.FromMinutes(5)
        };

        public static async Task DownloadFileAsync(
            string url, string targetPath,
            IProgress<int> progress = null,
            CancellationToken ct = default)
        {
            using (var response = await _client.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // Throws before the target file is created, so an error response leaves no empty
                // file behind.
                response.EnsureSuccessStatusCode();

                long? totalBytes = response.Content.Headers.ContentLength;

                // File.Create truncates an existing target, so a cancelled or failed copy leaves a
                // partial file in its place.
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var file = System.IO.File.Create(targetPath))
                {
                    byte[] buffer = new byte[81920];
                    long downloaded = 0;
                    int read;

                    while ((read = await stream.ReadAsync(
                        buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, read, ct);

                        downloaded += read;
                        if (progress != null && totalBytes.HasValue
                            && totalBytes.Value > 0)
                        {
                            // Multiplying before dividing keeps integer precision; for example,
                            // 40,960 of 163,840 bytes gives 25. A report is sent for every chunk,
                            // even when the percent is unchanged.
                            progress.Report(
                                (int)(downloaded * 100 / totalBytes.Value));
                        }
                    }
                }
            }
        }
    }
}
