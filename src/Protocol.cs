/*
 * Plain data types for a release: a manifest maps platform keys to an entry and a file list, an
 * envelope carries payload and signature strings, and the other classes hold parsed results, an
 * install location and transfer progress.
 */
using System.Collections.Generic;

namespace BriveVan.Update {
    public sealed class ReleaseFile {
        public string path;
        public string url;
        public long size;
        public string sha256;
    }

    public sealed class PlatformRelease {
        public string entry;
        public List<ReleaseFile> files;
    }

    public sealed class ReleaseManifest {
        public int schema;
        public int minLauncher;
        public string version;
        public string channel;
        public Dictionary<string, PlatformRelease> platforms;
    }

    public sealed class SignedEnvelope {
        public string payload;
        public string signature;
    }

    public sealed class SignedRelease {
        public ReleaseManifest Manifest;
        public byte[] Bytes;
        public byte[] Signature;
    }

    public sealed class InstalledRelease {
        public SignedRelease Release;
        public string Directory;
        public string Id;
        public string Entry {
            // This is rebuilt on every read from Directory and a fixed file name; Path.Combine
            // throws if Directory is null.
            get { return System.IO.Path.Combine(Directory, "Egipet.exe"); }
        }
    }

    public sealed class TransferProgress {
        public long Bytes;
        public long Total;
        public string Message;
    }
}
