/*
 * Tests the transport against throwaway loopback servers that each answer one request with a
 * hand-written reply. FetchReturnsBody and FetchRules cover the in-memory fetch, and the two
 * download tests cover writing to a file. Serve must be called before the transport request so the
 * port is already listening. Each test builds its own transport and disposes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BriveVan.Update.Tests {
    public sealed class TransportTests {
        /// <summary>
        /// Collects every progress report in order so a test can inspect all of them after the
        /// download finishes.
        /// </summary>
        private sealed class Recorder : IProgress<TransferProgress> {
            public readonly List<TransferProgress> Reports = new List<TransferProgress>();

            public void Report(TransferProgress value) {
                Reports.Add(value);
            }
        }

        // Serves one reply on 127.0.0.1: reads the request head, writes head and body, closes.
        private static Uri Serve(string head, string body) {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Runs in the background and is not awaited. Start has already run, so the client's
            // connection queues until the accept.
            Task.Run(async () => {
                try {
                    using (TcpClient client = await listener.AcceptTcpClientAsync()) {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[4096];
                        string request = "";
                        // Reads only until the blank line that ends the request head. A request
                        // body would be ignored.
                        while (!request.Contains("\r\n\r\n")) {
                            int count = await stream.ReadAsync(buffer, 0, buffer.Length);
                            // The peer closed before sending a full head, so nothing is written.
                            if (count == 0) {
                                return;
                            }
                            request += Encoding.ASCII.GetString(buffer, 0, count);
                        }
                        // Without a Content-Length header, the body ends only when the connection
                        // closes as the client is disposed.
                        byte[] reply = Encoding.UTF8.GetBytes(head + "\r\n\r\n" + body);
                        await stream.WriteAsync(reply, 0, reply.Length);
                    }
                } finally {
                    // Stopping the listener means each Serve URL answers exactly one connection.
                    listener.Stop();
                }
            });
            return new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
        }

        /// <summary>
        /// Builds a unique temp path but does not create the file, so the tests can check whether
        /// the transport created it.
        /// </summary>
        private static string NewFile() {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public async Task FetchReturnsBody() {
            using (HttpsTransport https = new HttpsTransport()) {
                ITransport transport = https;
                Uri uri = Serve("HTTP/1.1 200 OK\r\nContent-Length: 11", "{\"v\":\"1.2\"}");
                byte[] bytes = await transport.BytesAsync(uri, 11, CancellationToken.None);
                Assert.Equal("{\"v\":\"1.2\"}", Encoding.UTF8.GetString(bytes));
            }
        }

        [Fact]
        public async Task FetchRules() {
            using (HttpsTransport https = new HttpsTransport()) {
                ITransport transport = https;
                // The header alone is refused: the body is never read.
                await Assert.ThrowsAsync<InvalidDataException>(() => transport.BytesAsync(
                    Serve("HTTP/1.1 200 OK\r\nContent-Length: 4097", ""), 4096, CancellationToken.None));
                // With no Content-Length, 4097 body bytes against a max of 4096 must be refused
                // while the body is read.
                await Assert.ThrowsAsync<InvalidDataException>(() => transport.BytesAsync(
                    Serve("HTTP/1.1 200 OK", new string('x', 4097)), 4096, CancellationToken.None));
                Uri target = Serve("HTTP/1.1 200 OK\r\nContent-Length: 2", "ok");
                // The test expects the 302 to fail rather than reach target and return "ok".
                await Assert.ThrowsAsync<HttpRequestException>(() => transport.BytesAsync(
                    Serve("HTTP/1.1 302 Found\r\nLocation: " + target + "\r\nContent-Length: 0", ""),
                    4096, CancellationToken.None));
            }
        }

        [Fact]
        public async Task DownloadWritesFileAndReportsProgress() {
            using (HttpsTransport https = new HttpsTransport()) {
                ITransport transport = https;
                string file = NewFile();
                Recorder recorder = new Recorder();
                try {
                    await transport.DownloadAsync(
                        Serve("HTTP/1.1 200 OK\r\nContent-Length: 10", "0123456789"),
                        file, 10, recorder, CancellationToken.None);
                    Assert.Equal("0123456789", File.ReadAllText(file));
                    Assert.NotEmpty(recorder.Reports);
                    foreach (TransferProgress report in recorder.Reports) {
                        // Each report carries a byte count from 1 to 10, never 0 or more than the
                        // total.
                        Assert.InRange(report.Bytes, 1, 10);
                        Assert.Equal(10, report.Total);
                        Assert.Equal("Загружаем файлы игры…", report.Message);
                    }
                } finally {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public async Task DownloadRules() {
            using (HttpsTransport https = new HttpsTransport()) {
                ITransport transport = https;
                string file = NewFile();
                try {
                    await Assert.ThrowsAsync<InvalidDataException>(() => transport.DownloadAsync(
                        Serve("HTTP/1.1 200 OK\r\nContent-Length: 10", "0123456789"),
                        file, 8, null, CancellationToken.None));
                    Assert.False(File.Exists(file));
                    // With no length, the 10 streamed bytes overrun 8. A partial file of at most 8
                    // bytes may remain.
                    await Assert.ThrowsAsync<InvalidDataException>(() => transport.DownloadAsync(
                        Serve("HTTP/1.1 200 OK", "0123456789"), file, 8, null, CancellationToken.None));
                    Assert.InRange(new FileInfo(file).Length, 0, 8);
                    // Clears the partial file so the short-body case starts with no file.
                    File.Delete(file);
                    // A 4-byte body that ends before the expected 8 bytes is also refused.
                    await Assert.ThrowsAsync<InvalidDataException>(() => transport.DownloadAsync(
                        Serve("HTTP/1.1 200 OK", "0123"), file, 8, null, CancellationToken.None));
                } finally {
                    // File.Delete does not throw when the file is absent, so cleanup works whether
                    // or not the transport created it.
                    File.Delete(file);
                }
            }
        }
    }
}
