/*
 * Fetches data over HTTPS in two ways: BytesAsync reads a whole response into memory, up to a byte
 * cap, and DownloadAsync streams a response into a new file whose length must match an expected
 * size. Both methods share one HttpClient built in the constructor. Both read the headers first,
 * reject failure statuses, check any Content-Length against their limit, and then check again
 * while copying. The response is disposed on every exit path, and Dispose releases the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BriveVan.Update {
    public sealed class HttpsTransport : ITransport, IDisposable {
        private readonly HttpClient client;

        public HttpsTransport() {
            // This assigns a process-wide static value, so it also applies to other connections
            // made in the process, not just this client's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpClientHandler handler = new HttpClientHandler();
            // With redirects turned off, a 3xx response reaches EnsureSuccessStatusCode and throws
            // instead of being followed.
            handler.AllowAutoRedirect = false;
            client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMinutes(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BriveVan-Egipet/1");
        }

        public async Task<byte[]> BytesAsync(Uri uri, int max, CancellationToken token) {
            HttpResponseMessage response = await client.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, token);
            try {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                // A missing Content-Length makes the lifted comparison false, so only the streamed
                // check below guards that case; with max 1000, a header of 1500 fails before any
                // body is read.
                if (length > max) {
                    throw new InvalidDataException("Ответ сервера слишком велик.");
                }
                using (Stream input = await response.Content.ReadAsStreamAsync()) {
                    using (MemoryStream output = new MemoryStream()) {
                        byte[] buffer = new byte[8192];
                        int count;
                        while ((count = await input.ReadAsync(
                            buffer, 0, buffer.Length, token)) > 0) {
                            // The cap is checked before each write, so the buffer never grows past
                            // max bytes.
                            if (output.Length + count > max) {
                                // With max 1000 and 600 bytes already held, a 500-byte read gives
                                // 1100 and throws; a 400-byte read would pass and end exactly at
                                // the cap.
                                throw new InvalidDataException(
                                    "Ответ сервера слишком велик.");
                            }
                            await output.WriteAsync(buffer, 0, count, token);
                        }
                        return output.ToArray();
                    }
                }
            } finally {
                // This runs after success and after every throw, including cancellation, so the
                // response is released either way.
                response.Dispose();
            }
        }

        public async Task DownloadAsync(
            Uri uri,
            string file,
            long size,
            IProgress<TransferProgress> progress,
            CancellationToken token
        ) {
            HttpResponseMessage response = await client.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, token);
            try {
                response.EnsureSuccessStatusCode();
                // A header that disagrees with size fails before any file is created; when the
                // header is absent, the loop checks decide instead.
                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength.Value != size) {
                    throw new InvalidDataException(
                        "Размер загрузки отличается от подписанного списка.");
                }
                using (Stream input = await response.Content.ReadAsStreamAsync()) {
                    // CreateNew throws if the file already exists, so the caller must pass a fresh
                    // path; if a later step throws, the partly written file is closed but left on
                    // disk.
                    using (FileStream output = new FileStream(
                        file,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        65536,
                        FileOptions.Asynchronous)) {
                        byte[] buffer = new byte[65536];
                        long total = 0;
                        int count;
                        DateTime reported = DateTime.MinValue;
                        while ((count = await input.ReadAsync(
                            buffer, 0, buffer.Length, token)) > 0) {
                            total += count;
                            // The total is checked before the write, so the file never holds more
                            // than size bytes; with size 0, any byte at all throws.
                            if (total > size) {
                                throw new InvalidDataException(
                                    "Загрузка превышает ожидаемый размер.");
                            }
                            await output.WriteAsync(buffer, 0, count, token);
                            // Because reported starts at MinValue, the first chunk always reports;
                            // after that there is at most one report per 100 ms, so the final
                            // chunk may go unreported.
                            if (progress != null &&
                                (DateTime.UtcNow - reported).TotalMilliseconds > 100) {
                                progress.Report(new TransferProgress {
                                    Bytes = total,
                                    Total = size,
                                    Message = "Загружаем файлы игры…"
                                });
                                reported = DateTime.UtcNow;
                            }
                        }
                        // A stream that ends early is rejected here instead of passing as a
                        // complete file.
                        if (total != size) {
                            throw new InvalidDataException(
                                "Загрузка прервалась. Рабочая версия сохранена.");
                        }
                    }
                }
            } finally {
                response.Dispose();
            }
        }

        public void Dispose() {
            client.Dispose();
        }
    }
}
