/*
 * Abstracts two fetches: one returns a body as bytes bounded by max; the other writes it to a
 * file, reporting progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BriveVan.Update {
    public interface ITransport {
        Task<byte[]> BytesAsync(Uri uri, int max, CancellationToken token);

        Task DownloadAsync(
            Uri uri,
            string file,
            long size,
            IProgress<TransferProgress> progress,
            CancellationToken token
        );
    }
}
