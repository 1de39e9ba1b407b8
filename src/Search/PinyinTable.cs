/*
 * Pinyin readings are looked up per character from a table that is read once, lazily, on the first
 * call to any public member. Read unpacks the resource into a syllable list, a flat list of
 * syllable indices and an offset array marking each character's run in that list. GetReadings
 * turns a character into a slot in the range, slices its run and maps the indices to syllables,
 * memoising the result. When the resource is missing or cannot be read, syllables stays null, so
 * IsAvailable is false and every character gets no readings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Branedor.Sulfur.Rummage.Search
{
    // Toneless pinyin readings for a range of characters, read from an embedded table: the syllable
    // count and the byte length of the newline-separated syllables, the syllables themselves, the
    // first and last character of the range, then for each character a reading count and that many
    // syllable indices.
    internal static class PinyinTable
    {
        private const string ResourceName = "Branedor.Sulfur.Rummage.Search.PinyinTable.bin";

        /// <summary>
        /// Shared result for characters outside the range and for those with no readings; callers
        /// must not write into it.
        /// </summary>
        private static readonly string[] Empty = new string[0];

        /// <summary>
        /// Per-character memo of built arrays; an entry is added for each distinct in-range
        /// character looked up and none is ever removed.
        /// </summary>
        private static readonly Dictionary<char, string[]> Cache = new Dictionary<char, string[]>();

        private static string[] syllables;
        /// <summary>
        /// One offset into readingIds per slot plus a final end marker, so its length is the range
        /// size plus one.
        /// </summary>
        private static ushort[] starts;
        /// <summary>
        /// Every character's syllable indices laid end to end in range order.
        /// </summary>
        private static ushort[] readingIds;
        private static char rangeStart;
        private static char rangeEnd;
        private static bool loaded;

        internal static bool IsAvailable
        {
            get
            {
                Load();
                return syllables != null;
            }
        }

        /// <summary>
        /// The total number of readings across all characters, or 0 when no table was read.
        /// </summary>
        internal static int ReadingCount
        {
            get
            {
                Load();
                return readingIds == null ? 0 : readingIds.Length;
            }
        }

        internal static bool IsHan(char character)
        {
            Load();
            // Only a range check: a character inside the range may still have no readings.
            return syllables != null && character >= rangeStart && character <= rangeEnd;
        }

        internal static string[] GetReadings(char character)
        {
            if (!IsHan(character))
            {
                return Empty;
            }

            if (Cache.TryGetValue(character, out string[] cached))
            {
                return cached;
            }

            // The second character of the range is slot 1; with starts[1] = 2 and starts[2] = 5 it
            // has three readings, readingIds[2], [3] and [4].
            int slot = character - rangeStart;
            int at = starts[slot];
            int count = starts[slot + 1] - at;
            string[] readings = Empty;
            if (count > 0)
            {
                readings = new string[count];
                for (int i = 0; i < count; i++)
                {
                    readings[i] = syllables[readingIds[at + i]];
                }
            }

            // Zero-reading results are cached as well, as the shared Empty array.
            Cache[character] = readings;
            return readings;
        }

        private static void Load()
        {
            if (loaded)
            {
                return;
            }

            // Set before reading, so a missing or broken table is tried only once and never
            // retried.
            loaded = true;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        RummagePlugin.Log.LogWarning("The pinyin table is missing from this build; pinyin search is off.");
                        return;
                    }

                    Read(stream);
                }
            }
            catch (Exception exception)
            {
                // Never fatal: without the table, pinyin search is simply off.
                syllables = null;
                starts = null;
                readingIds = null;
                RummagePlugin.Log.LogWarning("Could not read the pinyin table: " + exception.Message
                    + " Pinyin search is off.");
            }
        }

        private static void Read(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // A trailing newline after the last syllable would split into one extra empty
                // entry and fail the count check below.
                int syllableCount = reader.ReadUInt16();
                int syllableBytes = (int)reader.ReadUInt32();
                string[] syllablesRead = Encoding.UTF8.GetString(reader.ReadBytes(syllableBytes)).Split('\n');
                if (syllablesRead.Length != syllableCount)
                {
                    throw new InvalidDataException("expected " + syllableCount + " syllables but found " + syllablesRead.Length);
                }

                rangeStart = (char)reader.ReadUInt16();
                rangeEnd = (char)reader.ReadUInt16();
                // Both ends are inclusive, hence the plus one.
                int count = rangeEnd - rangeStart + 1;
                ushort[] startsRead = new ushort[count + 1];
                // Capacity guesses one and a half readings per character; it affects only
                // allocation.
                List<ushort> idsRead = new List<ushort>(count + count / 2);
                for (int slot = 0; slot < count; slot++)
                {
                    // Offsets are stored as ushort, so the table's total reading count has to stay
                    // within 65535.
                    startsRead[slot] = (ushort)idsRead.Count;
                    // The count is a single byte, so a character carries at most 255 readings.
                    int readings = reader.ReadByte();
                    for (int i = 0; i < readings; i++)
                    {
                        idsRead.Add(reader.ReadUInt16());
                    }
                }

                // One past the end, so a slot's end is the next slot's start.
                startsRead[count] = (ushort)idsRead.Count;

                // Assigned only once the whole table has been read, so a failure partway leaves
                // syllables null.
                syllables = syllablesRead;
                starts = startsRead;
                readingIds = idsRead.ToArray();
            }
        }
    }
}
