/*
 * Holds the mod's own UI strings for the game's current language, read from JSON files with an
 * array of key and value entries. Reload rebuilds only when the resolved language tag or the raw
 * game code has changed: it clears the table, loads English as a base, then overlays the target
 * language, so keys missing from the target keep their English values. Each language is looked for
 * in a fixed order of directories, and the first file that yields any entry is used. Get returns
 * the stored string, or the caller's English fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Branedor.Sulfur.Rummage.Localization
{
    /// <summary>Translations for the mod's own texts.</summary>
    internal static class RummageText
    {
        public static string LoadedCode { get; private set; }
        public static string GameCode { get; private set; }
        public static int LoadedCount => Strings.Count;
        /// <summary>
        /// Set by any failed file read or failed directory search during Reload, so it can stay set
        /// even when a later candidate loaded.
        /// </summary>
        public static string LastLoadNote { get; private set; }

        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Load the strings for the game's current language; returns true when they
        /// were reloaded.</summary>
        public static bool Reload(string pluginDirectory)
        {
            string code = GameLanguage.CurrentCode();
            string tag = GameLanguage.ResolveCode(code);
            // Both values must match to skip, so a different game code that resolves to the same
            // tag still causes a reload.
            if (LoadedCode == tag && GameCode == code)
            {
                return false;
            }
            Strings.Clear();
            LastLoadNote = null;
            // After Reload this is the directory of the last successful load, the target
            // language's if found, otherwise English's, or null.
            LoadedFrom = null;
            // English is loaded first and the target file overwrites it key by key.
            if (tag != "en")
            {
                LoadFirstMatch(pluginDirectory, "en");
            }
            LoadFirstMatch(pluginDirectory, tag);
            LoadedCode = tag;
            GameCode = code;
            return true;
        }

        /// <summary>Where the current strings were actually loaded from, if anywhere.</summary>
        public static string LoadedFrom { get; private set; }

        public static string Get(string key, string englishFallback)
        {
            // An empty stored value counts as missing, so the fallback is returned.
            return Strings.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value)
                ? value
                : englishFallback;
        }

        /// <summary>Where the language files can be, relative to the plugin folder.</summary>
        private static IEnumerable<string> CandidateDirectories(string pluginDirectory)
        {
            if (string.IsNullOrEmpty(pluginDirectory))
            {
                yield break;
            }
            // Search order: the plugin's lang folder, the plugin folder, then a lang folder beside
            // the plugin folder.
            yield return Path.Combine(pluginDirectory, "lang");
            yield return pluginDirectory;
            string parent = null;
            try
            {
                // GetParent can throw on an invalid path; the parent candidate is then skipped.
                parent = Directory.GetParent(pluginDirectory)?.FullName;
            }
            catch (Exception)
            {
                parent = null;
            }
            if (!string.IsNullOrEmpty(parent))
            {
                yield return Path.Combine(parent, "lang");
            }
        }

        private static void LoadFirstMatch(string pluginDirectory, string code)
        {
            foreach (string directory in CandidateDirectories(pluginDirectory))
            {
                if (LoadInto(directory, code))
                {
                    LoadedFrom = directory;
                    return;
                }
            }
            // The ??= keeps any earlier note, such as one already set by LoadInto.
            LastLoadNote ??= "no readable " + code + ".json under " + (pluginDirectory ?? "<unknown>");
        }

        private static bool LoadInto(string directory, string code)
        {
            string path = Path.Combine(directory, code + ".json");
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                LangFile file;
                byte[] bytes = File.ReadAllBytes(path);
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    // The cast gives null when the root is not a LangFile, and malformed JSON
                    // throws into the catch below.
                    file = new DataContractJsonSerializer(typeof(LangFile)).ReadObject(stream) as LangFile;
                }
                if (file?.Entries == null)
                {
                    LastLoadNote = "no entries in " + path;
                    return false;
                }
                int loaded = 0;
                // Right-to-left values are passed through GameLanguage.FixRightToLeft before being
                // stored.
                bool rightToLeft = GameLanguage.IsRightToLeft();
                foreach (LangEntry entry in file.Entries)
                {
                    // Entries with a null value or an empty key are skipped, and a duplicate key
                    // keeps its last value.
                    if (entry != null && !string.IsNullOrEmpty(entry.Key) && entry.Value != null)
                    {
                        Strings[entry.Key] = rightToLeft
                            ? GameLanguage.FixRightToLeft(entry.Value)
                            : entry.Value;
                        loaded++;
                    }
                }
                // A file with no usable entries counts as not found, so the next candidate
                // directory is tried.
                return loaded > 0;
            }
            catch (Exception ex)
            {
                LastLoadNote = ex.GetType().Name + " reading " + path;
                return false;
            }
        }

        /// <summary>
        /// Expected JSON shape: {"entries":[{"key":"…","value":"…"}]}.
        /// </summary>
        [DataContract]
        private sealed class LangFile
        {
            [DataMember(Name = "entries")]
            public LangEntry[] Entries;
        }

        [DataContract]
        private sealed class LangEntry
        {
            [DataMember(Name = "key")]
            public string Key;
            [DataMember(Name = "value")]
            public string Value;
        }
    }
}
