/*
 * Init-only record of a file's path, size, UTC last-write ticks and SHA-1 text.
 */
using System.IO;
using System.Security.Cryptography;

namespace IV_Play
{
    public sealed class MameFingerprint
    {
        public string Path { get; init; }
        public long Size { get; init; }
        public long LastWriteUtcTicks { get; init; }
        public string Sha1 { get; init; }
    }
}
