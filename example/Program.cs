using System;
using System.Text;
using System.Threading;
using BriveVan.Update;

// dotnet run --project example -- URL MAX        fetches URL and prints it as UTF-8 text
// dotnet run --project example -- URL SIZE FILE  downloads URL to FILE, printing progress
try {
    using (HttpsTransport https = new HttpsTransport()) {
        ITransport transport = https;
        Uri uri = new Uri(args[0]);
        if (args.Length == 2) {
            byte[] bytes = await transport.BytesAsync(uri, int.Parse(args[1]), CancellationToken.None);
            Console.WriteLine(Encoding.UTF8.GetString(bytes));
        } else {
            await transport.DownloadAsync(
                uri, args[2], long.Parse(args[1]), new ConsoleProgress(), CancellationToken.None);
        }
    }
    return 0;
} catch (Exception e) {
    Console.Error.WriteLine(e.Message);
    return 1;
}

sealed class ConsoleProgress : IProgress<TransferProgress> {
    public void Report(TransferProgress value) {
        Console.WriteLine(value.Bytes + " / " + value.Total + " " + value.Message);
    }
}
