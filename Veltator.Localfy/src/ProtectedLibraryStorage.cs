/*
 * Stores song files and the song catalog sealed with Windows DPAPI for the current user, and hands
 * out decrypted copies for playback. Audio is sealed in chunks of AudioChunkSize bytes. Each chunk
 * gets its own entropy, derived from a random per-file salt, its chunk index and the original
 * length. Newer files end with a sealed SHA-256 of everything before it, and ProcessPlainChunks
 * checks that hash before any chunk is decrypted. EncryptAudioInPlace and DecryptAudioInPlace
 * write to a temporary sibling, compare plaintext hashes through ComputePlainHash and then swap
 * the sibling in with File.Replace. GetReadablePath decrypts into a per-session directory and
 * caches the result under CacheSync, and the trim and cleanup methods later delete those copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Veltator.Localfy {
    internal static class ProtectedLibraryStorage {
        // Stored audio is sealed with Windows DPAPI CurrentUser (bound to the signed-in
        // Windows account and this PC). Playback decrypts songs to temporary files in a
        // per-session directory that is cleaned up afterwards.
        private static readonly byte[] AudioMagicV1 = Encoding.ASCII.GetBytes("LFAUD001");
        /// <summary>
        /// V2 files share the V1 header and chunk layout but end with a sealed integrity record,
        /// while a V1 file must end exactly after its last chunk.
        /// </summary>
        private static readonly byte[] AudioMagicV2 = Encoding.ASCII.GetBytes("LFAUD002");
        private static readonly byte[] CatalogMagic = Encoding.ASCII.GetBytes("LFCAT001");
        /// <summary>
        /// The same entropy bytes must be passed to Unprotect, so changing this string makes every
        /// stored catalog unreadable.
        /// </summary>
        private static readonly byte[] CatalogEntropy = Encoding.UTF8.GetBytes("Localfy catalog protection v1");
        /// <summary>
        /// This value is written into every audio header, and readers reject any other value, so
        /// changing it makes existing files unreadable.
        /// </summary>
        private const int AudioChunkSize = 1024 * 1024;
        /// <summary>
        /// Upper bound for one sealed chunk, 1,048,576 + 8192 = 1,056,768 bytes. It is enforced
        /// when writing and reading, so a corrupt length field is rejected before ReadBytes
        /// allocates.
        /// </summary>
        private const int MaxSealedChunkSize = AudioChunkSize + 8192;
        /// <summary>
        /// Guards PlaybackCache and sessionDirectory; every public cache method takes this lock.
        /// </summary>
        private static readonly object CacheSync = new object();
        /// <summary>
        /// Keys are protected source paths, compared case-insensitively; values describe the
        /// decrypted copy.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> PlaybackCache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly string TempRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tallelin", "Localfy", "PlaybackTemp");
        /// <summary>
        /// Null until the first GetReadablePath creates a directory and reset to null by
        /// CleanupPlaybackCache. CleanupStalePlaybackFiles reads null as meaning that no session is
        /// active.
        /// </summary>
        private static string sessionDirectory;

        /// <summary>
        /// CipherLength and LastWriteUtc snapshot the protected source at decryption time, and a
        /// later mismatch forces a fresh copy. LastUsedUtc decides which entries TrimPlaybackCache
        /// removes.
        /// </summary>
        private sealed class CacheEntry {
            public string PlainPath;
            public long CipherLength;
            public DateTime LastWriteUtc;
            public DateTime LastUsedUtc;
        }

        public static bool IsProtectedAudio(string path) {
            // V2 is tested first. Each HasMagic call opens the file separately, so an unprotected
            // file is opened twice.
            return HasMagic(path, AudioMagicV2) || HasMagic(path, AudioMagicV1);
        }

        public static bool IsProtectedCatalog(string path) {
            return HasMagic(path, CatalogMagic);
        }

        /// <summary>
        /// Reads only the first magic.Length bytes. Blank paths, missing files and files shorter
        /// than the magic count as no match instead of throwing.
        /// </summary>
        private static bool HasMagic(string path, byte[] magic) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (input.Length < magic.Length) return false;
                byte[] actual = new byte[magic.Length];
                ReadExactly(input, actual, actual.Length);
                return actual.SequenceEqual(magic);
            }
        }

        /// <summary>
        /// Output layout is the 8-byte magic, an Int32 plain length, an Int32 sealed length, then
        /// the sealed bytes. A DPAPI result of n bytes therefore gives 16 + n stored bytes.
        /// </summary>
        public static byte[] ProtectCatalog(byte[] plain) {
            if (plain == null) throw new ArgumentNullException("plain");
            byte[] sealedBytes = ProtectedData.Protect(plain, CatalogEntropy, DataProtectionScope.CurrentUser);
            using (MemoryStream output = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8)) {
                    writer.Write(CatalogMagic);
                    writer.Write(plain.Length);
                    writer.Write(sealedBytes.Length);
                    writer.Write(sealedBytes);
                    writer.Flush();
                    return output.ToArray();
                }
            }
        }

        public static byte[] UnprotectCatalog(byte[] stored) {
            if (stored == null) throw new ArgumentNullException("stored");
            // Data without the magic is returned unchanged, so unsealed catalog bytes still load.
            if (stored.Length < CatalogMagic.Length || !stored.Take(CatalogMagic.Length).SequenceEqual(CatalogMagic)) return stored;
            using (MemoryStream input = new MemoryStream(stored, false))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8)) {
                if (!reader.ReadBytes(CatalogMagic.Length).SequenceEqual(CatalogMagic)) throw new InvalidDataException("Invalid protected catalog header.");
                int expectedPlainLength = reader.ReadInt32();
                int sealedLength = reader.ReadInt32();
                // The plain length is capped at 128 MiB, and the sealed length must fit in the
                // bytes left; both are checked before ReadBytes allocates.
                if (expectedPlainLength < 0 || expectedPlainLength > 128 * 1024 * 1024 || sealedLength < 1 || sealedLength > stored.Length - input.Position)
                    throw new InvalidDataException("Invalid protected catalog length.");
                byte[] sealedBytes = reader.ReadBytes(sealedLength);
                // The sealed block must end the data exactly.
                if (input.Position != input.Length) throw new InvalidDataException("Protected catalog has trailing data.");
                byte[] plain = ProtectedData.Unprotect(sealedBytes, CatalogEntropy, DataProtectionScope.CurrentUser);
                // After unsealing, the stored plain length serves as a second consistency check.
                if (plain.Length != expectedPlainLength) throw new InvalidDataException("Protected catalog length did not match.");
                return plain;
            }
        }

        public static void EncryptAudioInPlace(string path, CancellationToken cancellationToken) {
            // An already protected file is left untouched, so repeating the call is harmless.
            if (IsProtectedAudio(path)) return;
            // The random suffix keeps concurrent runs apart, because CreateNew would fail on an
            // existing name.
            string tempPath = path + ".protecting-" + Guid.NewGuid().ToString("N");
            try {
                // The plaintext hash is taken first and later compared with the hash of the
                // decrypted temporary file.
                string originalHash = ComputePlainHash(path, cancellationToken);
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8)) {
                    byte[] fileSalt = new byte[16];
                    // Each file gets a fresh 16-byte salt, so identical songs are sealed with
                    // unrelated entropy.
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(fileSalt);
                    writer.Write(AudioMagicV2);
                    // The header is the magic, an Int64 original length, an Int32 chunk size and
                    // the 16-byte salt, 36 bytes in all. Readers parse it in this order.
                    writer.Write(input.Length);
                    writer.Write(AudioChunkSize);
                    writer.Write(fileSalt);

                    byte[] readBuffer = new byte[AudioChunkSize];
                    long remaining = input.Length;
                    int chunkIndex = 0;
                    // For example, 2,621,440 bytes give chunks of 1,048,576, 1,048,576 and 524,288
                    // bytes with indices 0, 1 and 2. An empty file writes no chunks.
                    while (remaining > 0) {
                        cancellationToken.ThrowIfCancellationRequested();
                        int read = (int)Math.Min(AudioChunkSize, remaining);
                        ReadExactly(input, readBuffer, read);
                        // An exact-size copy is needed because Protect seals the whole array.
                        // Passing readBuffer for a short last chunk would also seal leftover
                        // bytes.
                        byte[] plainChunk = new byte[read];
                        Array.Copy(readBuffer, plainChunk, read);
                        byte[] sealedBytes = ProtectedData.Protect(plainChunk, AudioEntropy(fileSalt, chunkIndex++, input.Length), DataProtectionScope.CurrentUser);
                        if (sealedBytes.Length > MaxSealedChunkSize) throw new InvalidDataException("Protected audio chunk is too large.");
                        writer.Write(sealedBytes.Length);
                        writer.Write(sealedBytes);
                        remaining -= read;
                    }
                    writer.Flush();
                    // integrityOffset is the length of everything written so far, so the hash
                    // covers the magic, the header and every chunk record.
                    long integrityOffset = output.Position;
                    // HashPrefix rewinds output to 0 and reads it back, which is why output is
                    // opened ReadWrite. The position is then restored so the record is appended at
                    // the end.
                    byte[] integrityHash = HashPrefix(output, integrityOffset, cancellationToken);
                    output.Position = integrityOffset;
                    // Index -1 is never used by a chunk, so the integrity hash gets entropy of its
                    // own.
                    byte[] sealedIntegrity = ProtectedData.Protect(integrityHash, AudioEntropy(fileSalt, -1, input.Length), DataProtectionScope.CurrentUser);
                    writer.Write(sealedIntegrity.Length);
                    writer.Write(sealedIntegrity);
                    writer.Flush();
                    // Flush(true) forces the data to disk before the file is read back and swapped
                    // in.
                    output.Flush(true);
                }
                // Hashing the temporary file runs the full read path, with the integrity check and
                // decryption of every chunk. The comparison is therefore of plaintexts and proves
                // the new file reads back.
                string encryptedHash = ComputePlainHash(tempPath, cancellationToken);
                if (!string.Equals(originalHash, encryptedHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The protected audio did not match its source. The original was kept.");
                cancellationToken.ThrowIfCancellationRequested();
                // The temporary file replaces the original and no backup is kept. On a hash
                // mismatch or cancellation the original stays, and the finally block removes the
                // temporary file.
                File.Replace(tempPath, path, null);
            } finally {
                // Cleanup errors are swallowed so they do not replace the exception already in
                // flight.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        public static void DecryptAudioInPlace(string path, CancellationToken cancellationToken) {
            if (!IsProtectedAudio(path)) return;
            string tempPath = path + ".unprotecting-" + Guid.NewGuid().ToString("N");
            try {
                // ComputePlainHash decrypts protected input before hashing, so this and plainHash
                // are both hashes of plaintext.
                string protectedHash = ComputePlainHash(path, cancellationToken);
                using (FileStream output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    CopyPlainToStream(path, output, cancellationToken);
                    output.Flush(true);
                }
                string plainHash = ComputePlainHash(tempPath, cancellationToken);
                if (!string.Equals(protectedHash, plainHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The decrypted audio did not match its source. The protected copy was kept.");
                cancellationToken.ThrowIfCancellationRequested();
                File.Replace(tempPath, path, null);
            } finally {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Returns 64 uppercase hex characters. Unprotected files are hashed as raw bytes and
        /// protected files as their decrypted audio, so a song and its protected form give the same
        /// value.
        /// </summary>
        public static string ComputePlainHash(string path, CancellationToken cancellationToken) {
            using (SHA256 sha = SHA256.Create()) {
                // TransformBlock is given the input array as its output buffer, so the bytes only
                // feed the hash.
                ProcessPlainChunks(path, delegate(byte[] bytes, int count) { sha.TransformBlock(bytes, 0, count, bytes, 0); }, cancellationToken);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }

        public static void CopyPlainToStream(string path, Stream output, CancellationToken cancellationToken) {
            if (output == null) throw new ArgumentNullException("output");
            ProcessPlainChunks(path, delegate(byte[] bytes, int count) { output.Write(bytes, 0, count); }, cancellationToken);
        }

        /// <summary>
        /// Reads the magic first; if it matches neither version, the file is streamed raw in 64 KiB
        /// blocks. A file shorter than 8 bytes gets a short array from ReadBytes and is treated as
        /// plain.
        /// </summary>
        private static void ProcessPlainChunks(string path, Action<byte[], int> consume, CancellationToken cancellationToken) {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8)) {
                byte[] first = reader.ReadBytes(AudioMagicV2.Length);
                bool v2 = first.SequenceEqual(AudioMagicV2);
                // protectedLayout is true for both versions because they share a layout. v2 only
                // adds the integrity check and drops the trailing-data rule.
                bool protectedLayout = v2 || first.SequenceEqual(AudioMagicV1);
                if (protectedLayout) {
                    // Integrity is verified before any chunk is decrypted or handed to consume,
                    // and VerifyAudioIntegrity leaves the stream just after the magic so the
                    // header is read next.
                    if (v2) VerifyAudioIntegrity(input, reader, cancellationToken);
                    long originalLength = reader.ReadInt64();
                    int configuredChunkSize = reader.ReadInt32();
                    byte[] fileSalt = reader.ReadBytes(16);
                    if (originalLength < 0 || configuredChunkSize != AudioChunkSize || fileSalt.Length != 16)
                        throw new InvalidDataException("Invalid protected audio header.");
                    long remaining = originalLength;
                    int chunkIndex = 0;
                    while (remaining > 0) {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The cap keeps chunkIndex++ from overflowing.
                        if (chunkIndex == int.MaxValue) throw new InvalidDataException("Protected audio has too many chunks.");
                        int sealedLength = reader.ReadInt32();
                        if (sealedLength < 1 || sealedLength > MaxSealedChunkSize || sealedLength > input.Length - input.Position)
                            throw new InvalidDataException("Invalid protected audio chunk length.");
                        byte[] sealedBytes = reader.ReadBytes(sealedLength);
                        // Unprotect fails if a chunk was moved to another index or taken from a
                        // file with a different salt or length, because the entropy would differ.
                        byte[] plain = ProtectedData.Unprotect(sealedBytes, AudioEntropy(fileSalt, chunkIndex++, originalLength), DataProtectionScope.CurrentUser);
                        int expectedChunk = (int)Math.Min(configuredChunkSize, remaining);
                        // Each chunk must decrypt to the full chunk size, except the final
                        // remainder.
                        if (plain.Length != expectedChunk) throw new InvalidDataException("Protected audio chunk length did not match.");
                        consume(plain, plain.Length);
                        remaining -= expectedChunk;
                    }
                    // For V2, the integrity record follows the chunks, and VerifyAudioIntegrity
                    // has already required it to fill the rest of the file.
                    if (!v2 && input.Position != input.Length) throw new InvalidDataException("Protected audio has trailing data.");
                } else {
                    // Rewinds because the probe for the magic consumed the first bytes.
                    input.Position = 0;
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        cancellationToken.ThrowIfCancellationRequested();
                        consume(buffer, read);
                    }
                }
            }
        }

        // Derives the DPAPI entropy for a chunk from the file salt, the chunk index
        // and the original length.
        private static byte[] AudioEntropy(byte[] salt, int index, long originalLength) {
            // Writes the length-prefixed label string, the salt, the Int32 index and the Int64
            // length, and returns their 32-byte SHA-256. Changing any input, the label included,
            // makes existing files unreadable.
            using (SHA256 sha = SHA256.Create())
            using (MemoryStream payload = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(payload, Encoding.UTF8)) {
                    writer.Write("Localfy audio protection v1");
                    writer.Write(salt);
                    writer.Write(index);
                    writer.Write(originalLength);
                    writer.Flush();
                    return sha.ComputeHash(payload.ToArray());
                }
            }
        }

        /// <summary>
        /// Expects the reader just past the magic. It steps over chunk records by their length
        /// fields without decrypting them, then checks the sealed hash of everything before the
        /// record.
        /// </summary>
        private static void VerifyAudioIntegrity(FileStream input, BinaryReader reader, CancellationToken cancellationToken) {
            long originalLength = reader.ReadInt64();
            int configuredChunkSize = reader.ReadInt32();
            byte[] fileSalt = reader.ReadBytes(16);
            if (originalLength < 0 || configuredChunkSize != AudioChunkSize || fileSalt.Length != 16)
                throw new InvalidDataException("Invalid protected audio header.");
            long remaining = originalLength;
            int chunkIndex = 0;
            while (remaining > 0) {
                cancellationToken.ThrowIfCancellationRequested();
                // At least 4 bytes must remain for the chunk length field.
                if (chunkIndex++ == int.MaxValue || input.Length - input.Position < 4) throw new InvalidDataException("Protected audio has too many or incomplete chunks.");
                int sealedLength = reader.ReadInt32();
                if (sealedLength < 1 || sealedLength > MaxSealedChunkSize || sealedLength > input.Length - input.Position)
                    throw new InvalidDataException("Invalid protected audio chunk length.");
                input.Position += sealedLength;
                // Mirrors the writer's chunk arithmetic, so the walk stops after the same number
                // of records.
                remaining -= Math.Min(configuredChunkSize, remaining);
            }
            long integrityOffset = input.Position;
            if (input.Length - input.Position < 4) throw new InvalidDataException("Protected audio integrity data is missing.");
            int integrityLength = reader.ReadInt32();
            // The record must be last, since its length has to equal exactly the bytes left;
            // appended data is therefore rejected.
            if (integrityLength < 1 || integrityLength > 8192 || integrityLength != input.Length - input.Position)
                throw new InvalidDataException("Invalid protected audio integrity length.");
            byte[] sealedIntegrity = reader.ReadBytes(integrityLength);
            byte[] expected = ProtectedData.Unprotect(sealedIntegrity, AudioEntropy(fileSalt, -1, originalLength), DataProtectionScope.CurrentUser);
            // Recomputes the hash over the same prefix the writer hashed.
            byte[] actual = HashPrefix(input, integrityOffset, cancellationToken);
            if (expected.Length != actual.Length) throw new InvalidDataException("Protected audio integrity data is invalid.");
            int difference = 0;
            // OR-ing the XOR of each byte pair compares all 32 bytes without stopping at the first
            // difference.
            for (int i = 0; i < actual.Length; i++) difference |= expected[i] ^ actual[i];
            if (difference != 0) throw new InvalidDataException("Protected audio was modified or damaged.");
            // Rewinds to just past the magic so the caller reads the header again.
            input.Position = AudioMagicV2.Length;
        }

        /// <summary>
        /// Hashes the first length bytes from position 0. The stream position is left wherever
        /// reading stopped, so callers must restore it.
        /// </summary>
        private static byte[] HashPrefix(Stream input, long length, CancellationToken cancellationToken) {
            input.Position = 0;
            using (SHA256 hash = SHA256.Create()) {
                byte[] buffer = new byte[64 * 1024];
                while (length > 0) {
                    cancellationToken.ThrowIfCancellationRequested();
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    // A stream shorter than length throws instead of returning a hash of fewer
                    // bytes.
                    if (read <= 0) throw new EndOfStreamException("Protected audio ended unexpectedly.");
                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                    length -= read;
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                return hash.Hash;
            }
        }

        /// <summary>
        /// Unprotected paths come back unchanged. Otherwise the path of a decrypted copy is
        /// returned, and that copy is reused while the source is unchanged.
        /// </summary>
        public static string GetReadablePath(string path) {
            if (!IsProtectedAudio(path)) return path;
            // The whole decryption runs under the lock, so concurrent callers wait and no song is
            // decrypted twice at once.
            lock (CacheSync) {
                FileInfo info = new FileInfo(path);
                CacheEntry cached;
                // A copy is reused only if it still exists and the source's length and last write
                // time match the snapshot.
                if (PlaybackCache.TryGetValue(path, out cached) && File.Exists(cached.PlainPath) && cached.CipherLength == info.Length && cached.LastWriteUtc == info.LastWriteTimeUtc) {
                    cached.LastUsedUtc = DateTime.UtcNow;
                    return cached.PlainPath;
                }

                EnsureSessionDirectory();
                // The random name keeps the source file's extension.
                string destination = Path.Combine(sessionDirectory, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
                // Writing to .tmp and then moving means a file under the destination name is
                // always complete.
                string temp = destination + ".tmp";
                try {
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        CopyPlainToStream(path, output, CancellationToken.None);
                        output.Flush(true);
                    }
                    File.Move(temp, destination);
                    // The entry is recorded only after the move succeeds. On failure there is no
                    // entry, and the finally block removes the temporary file.
                    PlaybackCache[path] = new CacheEntry { PlainPath = destination, CipherLength = info.Length, LastWriteUtc = info.LastWriteTimeUtc, LastUsedUtc = DateTime.UtcNow };
                    return destination;
                } finally {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
        }

        /// <summary>
        /// Arguments are compared with PlainPath, so they must be paths returned by
        /// GetReadablePath. With six entries, the four most recently used are kept, and the two
        /// oldest are deleted unless they match current or next.
        /// </summary>
        public static void TrimPlaybackCache(string currentPath, string nextPath) {
            lock (CacheSync) {
                List<KeyValuePair<string, CacheEntry>> entries = PlaybackCache.OrderByDescending(delegate(KeyValuePair<string, CacheEntry> item) { return item.Value.LastUsedUtc; }).Skip(4).ToList();
                foreach (KeyValuePair<string, CacheEntry> entry in entries) {
                    if (string.Equals(entry.Value.PlainPath, currentPath, StringComparison.OrdinalIgnoreCase) || string.Equals(entry.Value.PlainPath, nextPath, StringComparison.OrdinalIgnoreCase)) continue;
                    // An entry is removed only after its file is deleted, so a locked copy stays
                    // listed and is tried again next time.
                    try { File.Delete(entry.Value.PlainPath); PlaybackCache.Remove(entry.Key); } catch { }
                }
            }
        }

        /// <summary>
        /// After this, the next GetReadablePath creates a new session directory.
        /// </summary>
        public static void CleanupPlaybackCache() {
            lock (CacheSync) {
                PlaybackCache.Clear();
                if (!string.IsNullOrWhiteSpace(sessionDirectory)) DeleteSessionFiles(sessionDirectory);
                sessionDirectory = null;
            }
        }

        public static void CleanupStalePlaybackFiles() {
            lock (CacheSync) {
                // Stale session directories are only removed while no session is active.
                // DeleteSessionFiles skips reparse points, so removal stays inside TempRoot.
                if (!string.IsNullOrWhiteSpace(sessionDirectory)) return;
                DeleteStaleSessionDirectories();
            }
        }

        private static void DeleteStaleSessionDirectories() {
            try {
                if (!Directory.Exists(TempRoot)) return;
                // A reparse-point root stops cleanup entirely.
                if ((File.GetAttributes(TempRoot) & FileAttributes.ReparsePoint) != 0) return;
                string root = Path.GetFullPath(TempRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string rootPrefix = root + Path.DirectorySeparatorChar;
                foreach (string directory in Directory.GetDirectories(TempRoot, "lf-*", SearchOption.TopDirectoryOnly)) {
                    try {
                        string fullDirectory = Path.GetFullPath(directory);
                        // The resolved path must lie under TempRoot.
                        if (!fullDirectory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                        DeleteSessionFiles(directory);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Callers hold CacheSync.
        /// </summary>
        private static void EnsureSessionDirectory() {
            if (sessionDirectory != null) return;
            Directory.CreateDirectory(TempRoot);
            if ((File.GetAttributes(TempRoot) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Localfy's playback temporary directory cannot be used safely.");
            // Runs while sessionDirectory is still null, so the directory created below is never
            // among those deleted.
            DeleteStaleSessionDirectories();
            sessionDirectory = Path.Combine(TempRoot, "lf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sessionDirectory);
        }

        private static void DeleteSessionFiles(string directory) {
            try {
                // A reparse-point directory is skipped.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
                foreach (string file in Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly)) {
                    try { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) File.Delete(file); } catch { }
                }
                // The delete is non-recursive, so it fails if anything remains. The error is
                // swallowed, and the directory is left for a later stale cleanup.
                Directory.Delete(directory, false);
            } catch { }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes have
        /// arrived.
        /// </summary>
        private static void ReadExactly(Stream input, byte[] buffer, int count) {
            int offset = 0;
            while (offset < count) {
                int read = input.Read(buffer, offset, count - offset);
                if (read <= 0) throw new EndOfStreamException("Protected audio ended unexpectedly.");
                offset += read;
            }
        }
    }
}
