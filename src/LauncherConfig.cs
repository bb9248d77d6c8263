/*
 * Builds the launcher's settings from built-in defaults and an optional key=value file named
 * launcher.ini in the given directory. Load reads every usable line into a case-insensitive
 * dictionary, then copies each recognised key onto a fresh config through Get, GetNonEmpty or
 * ResolveLocation, so a missing file or a missing key keeps the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarsaDex {
    sealed class LauncherConfig {
        public string GameExecutable = "Fusion2-normal-dsfix.exe";
        /// <summary>
        /// Blank means no patch source; LauncherV2 treats either this or FilesBaseLocation being
        /// blank as patching not configured.
        /// </summary>
        public string ManifestLocation = "";
        public string FilesBaseLocation = "";
        public string WebsiteUrl = "https://game-portal.example/";
        public string DiscordUrl = "https://discord.gg/example-invite";
        public string WhatsAppUrl = "https://chat.whatsapp.com/EXAMPLEINVITE";
        public string InstagramUrl = "https://www.instagram.com/example_account";
        public string FacebookUrl = "https://www.facebook.com/share/example/";

        public static LauncherConfig Load(string applicationDirectory) {
            var config = new LauncherConfig();
            string path = Path.Combine(applicationDirectory, "launcher.ini");
            // A missing file is not an error: the caller gets the field defaults unchanged.
            if (!File.Exists(path)) return config;

            // Keys match regardless of case, and a key repeated later in the file overwrites the
            // earlier value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8)) {
                string line = rawLine.Trim();
                // Lines starting with '#' or ';' are comments and are skipped.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int split = line.IndexOf('=');
                // split < 1 drops lines with no '=' and lines whose trimmed text starts with '='.
                // So the key is never empty.
                if (split < 1) continue;
                // Only the first '=' splits the line. For example, "A = b=c" gives key "A" and
                // value "b=c".
                values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }

            // Get accepts an empty value, so "GameExecutable=" blanks the executable name, and
            // GamePath in LauncherV2 then returns null.
            config.GameExecutable = Get(values, "GameExecutable", config.GameExecutable);
            config.ManifestLocation = ResolveLocation(applicationDirectory, Get(values, "ManifestLocation", ""));
            config.FilesBaseLocation = ResolveLocation(applicationDirectory, Get(values, "FilesBaseLocation", ""));
            // GetNonEmpty ignores keys given with blank values, so the built-in link stays.
            config.WebsiteUrl = GetNonEmpty(values, "WebsiteUrl", config.WebsiteUrl);
            config.DiscordUrl = GetNonEmpty(values, "DiscordUrl", config.DiscordUrl);
            config.WhatsAppUrl = GetNonEmpty(values, "WhatsAppUrl", config.WhatsAppUrl);
            config.InstagramUrl = GetNonEmpty(values, "InstagramUrl", config.InstagramUrl);
            config.FacebookUrl = GetNonEmpty(values, "FacebookUrl", config.FacebookUrl);
            return config;
        }

        private static string Get(IDictionary<string, string> values, string key, string fallback) {
            string value;
            return values.TryGetValue(key, out value) ? value : fallback;
        }

        private static string GetNonEmpty(IDictionary<string, string> values, string key, string fallback) {
            string value;
            return values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
        }

        private static string ResolveLocation(string applicationDirectory, string value) {
            // Empty values, absolute URIs and rooted paths are returned as they are. Only a
            // relative path is resolved against the application directory, for example "patches"
            // becomes the full path of the "patches" folder beside the launcher.
            if (value.Length == 0 || Uri.IsWellFormedUriString(value, UriKind.Absolute)
                || Path.IsPathRooted(value)) return value;
            return Path.GetFullPath(Path.Combine(applicationDirectory, value));
        }
    }
}
