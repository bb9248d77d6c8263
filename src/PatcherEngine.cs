using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GarsaDex {
    /// <summary>
    /// One progress report: what is being checked or fetched, and how far the whole run is (0–100).
    /// </summary>
    sealed class PatchProgress {
        public readonly string Message;
        public readonly int Percent;

        public PatchProgress(string message, int percent) {
            Message = message;
            Percent = percent;
        }
    }

    /// <summary>
    /// Outcome of a finished run: the manifest entries checked and the files installed.
    /// </summary>
    sealed class PatchResult {
        public readonly int Checked;
        public readonly int Updated;

        public PatchResult(int checkedFiles, int updatedFiles) {
            Checked = checkedFiles;
            Updated = updatedFiles;
        }
    }

    /// <summary>
    /// Brings the install folder in line with a manifest of SHA-256 sums, one file a line as
    /// sha256sum prints it. Locations are absolute http, https or file URIs, or rooted paths.
    /// Called on a worker thread; progress is reported through the callback.
    /// </summary>
    static class PatcherEngine {
        const int BufferSize = 81920;
        // A fetch reports at its first block, then once a mebibyte, so a fast download does not
        // flood the window with repaints.
        const long ReportEvery = 1 << 20;

        /// <summary>
        /// Checks every manifest entry and installs each missing or changed file. A fetched file
        /// goes in place only after its own hash matches the manifest.
        /// </summary>
        public static PatchResult Apply(string installDirectory, string manifestLocation, string filesBaseLocation, Action<PatchProgress> progress) {
            List<KeyValuePair<string, string>> entries = ReadManifest(manifestLocation);
            int updated = 0;
            for (int i = 0; i < entries.Count; i++) {
                string hash = entries[i].Key, relativePath = entries[i].Value;
                progress(Checking(relativePath, i, entries.Count));
                string target = LocalPath(installDirectory, relativePath);
                if (IsCurrent(target, hash)) continue;

                // A new name rather than GetTempFileName, whose owner-only file mode would be copied
                // onto the installed file under Mono.
                string temporary = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                try {
                    string fetchedHash = Fetch(filesBaseLocation, relativePath, temporary, i, entries.Count, progress);
                    if (!string.Equals(fetchedHash, hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("O arquivo " + relativePath + " recebido não confere com o manifesto. Nenhum arquivo não verificado foi instalado.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(temporary, target, true);
                } finally {
                    File.Delete(temporary);
                }
                updated++;
            }
            progress(new PatchProgress("Arquivos conferidos.", 100));
            return new PatchResult(entries.Count, updated);
        }

        /// <summary>
        /// Checks the installed files as Apply does, without fetching anything, and stops at the
        /// first missing or changed one.
        /// </summary>
        public static bool NeedsUpdate(string installDirectory, string manifestLocation, string filesBaseLocation, Action<PatchProgress> progress) {
            List<KeyValuePair<string, string>> entries = ReadManifest(manifestLocation);
            for (int i = 0; i < entries.Count; i++) {
                progress(Checking(entries[i].Value, i, entries.Count));
                if (!IsCurrent(LocalPath(installDirectory, entries[i].Value), entries[i].Key)) return true;
            }
            progress(new PatchProgress("Arquivos conferidos.", 100));
            return false;
        }

        /// <summary>
        /// Pairs of SHA-256 (hex) and relative path. Blank lines and lines starting with '#' are
        /// skipped; a '*' before the path is sha256sum's binary-mode mark.
        /// </summary>
        static List<KeyValuePair<string, string>> ReadManifest(string manifestLocation) {
            string text;
            try {
                long length;
                using (Stream stream = OpenSource(manifestLocation, out length))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
            } catch (Exception ex) when (IsReadFailure(ex)) {
                throw new IOException("Não foi possível ler o manifesto em " + manifestLocation + ": " + ex.Message, ex);
            }

            var entries = new List<KeyValuePair<string, string>>();
            string[] lines = text.Split('\n');
            for (int number = 0; number < lines.Length; number++) {
                string line = lines[number].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int split = line.IndexOfAny(new[] { ' ', '\t' });
                string hash = split < 0 ? line : line.Substring(0, split);
                string path = split < 0 ? "" : line.Substring(split).Trim().TrimStart('*').Replace('\\', '/');
                // A path must stay inside the install folder, so rooted paths and ".." are refused.
                if (hash.Length != 64 || !IsHex(hash) || path.Length == 0 || Path.IsPathRooted(path) || Array.IndexOf(path.Split('/'), "..") >= 0)
                    throw new InvalidDataException("A linha " + (number + 1) + " do manifesto não pôde ser lida: " + line);
                entries.Add(new KeyValuePair<string, string>(hash, path));
            }
            return entries;
        }

        static PatchProgress Checking(string relativePath, int index, int count) {
            return new PatchProgress("Conferindo " + relativePath + " (" + (index + 1) + "/" + count + ")", index * 100 / count);
        }

        /// <summary>
        /// The failures of reading a location that become a Portuguese message; anything else
        /// passes through unchanged.
        /// </summary>
        static bool IsReadFailure(Exception ex) {
            return ex is IOException || ex is WebException || ex is UnauthorizedAccessException;
        }

        static bool IsHex(string value) {
            foreach (char c in value)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        static string LocalPath(string directory, string relativePath) {
            return Path.Combine(directory, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        static bool IsCurrent(string path, string hash) {
            if (!File.Exists(path)) return false;
            using (var sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return string.Equals(ToHex(sha.ComputeHash(stream)), hash, StringComparison.OrdinalIgnoreCase);
        }

        static string ToHex(byte[] bytes) {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Copies FilesBaseLocation + relativePath into destination, hashing it on the way, and
        /// reports progress within this entry's share of the run. Returns the SHA-256 in hex.
        /// </summary>
        static string Fetch(string filesBaseLocation, string relativePath, string destination, int index, int count, Action<PatchProgress> progress) {
            try {
                long length;
                using (Stream source = OpenSource(CombineLocation(filesBaseLocation, relativePath), out length))
                using (FileStream target = File.Create(destination))
                using (var sha = SHA256.Create()) {
                    var buffer = new byte[BufferSize];
                    long copied = 0, reported = -ReportEvery;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                        target.Write(buffer, 0, read);
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        copied += read;
                        if (copied - reported < ReportEvery) continue;
                        reported = copied;
                        // A share of the entry's slice of the run, so the bar moves during a large
                        // file.
                        int share = length > 0 ? (int)(copied * 100 / length) : 0;
                        progress(new PatchProgress("Baixando " + relativePath + " (" + (index + 1) + "/" + count + ")  " + (copied / 1024) + " KB",
                            (index * 100 + share) / count));
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    return ToHex(sha.Hash);
                }
            } catch (Exception ex) when (IsReadFailure(ex)) {
                throw new IOException("Não foi possível baixar " + relativePath + ": " + ex.Message, ex);
            }
        }

        static string CombineLocation(string baseLocation, string relativePath) {
            Uri uri;
            if (IsWeb(baseLocation, out uri)) {
                string[] segments = relativePath.Split('/');
                for (int i = 0; i < segments.Length; i++) segments[i] = Uri.EscapeDataString(segments[i]);
                return baseLocation.TrimEnd('/') + "/" + string.Join("/", segments);
            }
            return LocalPath(FilePath(baseLocation), relativePath);
        }

        /// <summary>
        /// http and https are read with WebClient; a file URI or a rooted path is read from disk.
        /// length is -1 when the server does not say it.
        /// </summary>
        static Stream OpenSource(string location, out long length) {
            Uri uri;
            if (!IsWeb(location, out uri)) {
                FileStream file = File.OpenRead(FilePath(location));
                length = file.Length;
                return file;
            }
            using (var client = new WebClient()) {
                Stream response = client.OpenRead(uri);
                if (!long.TryParse(client.ResponseHeaders[HttpResponseHeader.ContentLength], out length)) length = -1;
                return response;
            }
        }

        static bool IsWeb(string location, out Uri uri) {
            return Uri.TryCreate(location, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        static string FilePath(string location) {
            Uri uri;
            return Uri.TryCreate(location, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : location;
        }
    }
}
