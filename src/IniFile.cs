/*
 * Reads, writes and deletes keys in one section of an INI-style text file. Every call re-reads the
 * whole file, and every change rewrites it whole. FindSection and SectionEnd mark out the section,
 * and FindKey searches only inside it, so a key in another section is never seen. A missing file
 * reads as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EsUpgrade {
    /// <summary>
    /// [Section] and key=value lines. Keys are matched exactly as spelled, leading spaces included.
    /// </summary>
    internal class IniFile {
        internal string FileName;
        internal string Section;

        /// <summary>
        /// Gives defaultValue when the file, the section or the key is missing. Otherwise it
        /// converts the text after the '=' with the invariant culture, so "waite_time=2.5" read as
        /// double gives 2.5 on any locale. Text that does not convert to T throws rather than
        /// falling back to the default.
        /// </summary>
        internal T Read<T>(string key, T defaultValue) {
            var lines = ReadLines();
            var i = FindKey(lines, FindSection(lines), key);

            if (i < 0) {
                return defaultValue;
            }
            return (T)Convert.ChangeType(lines[i].Substring(key.Length + 1), typeof(T), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Replaces the key's line in place if it exists. Otherwise it inserts the line just before
        /// the next section header, which puts it after any blank lines that end this section. With
        /// no section at all, it appends a new section at the end of the file.
        /// </summary>
        internal void Write<T>(string key, T value) {
            var lines = ReadLines();
            var line = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
            var start = FindSection(lines);
            var i = FindKey(lines, start, key);

            if (i >= 0) {
                lines[i] = line;
            }
            else if (start >= 0) {
                lines.Insert(SectionEnd(lines, start), line);
            }
            else {
                lines.Add("[" + Section + "]");
                lines.Add(line);
            }
            File.WriteAllLines(FileName, lines);
        }
        /// <summary>
        /// Removes the header and every line up to the next section. With no such section, the file
        /// is not written.
        /// </summary>
        internal void Delete() {
            var lines = ReadLines();
            var start = FindSection(lines);

            if (start >= 0) {
                lines.RemoveRange(start, SectionEnd(lines, start) - start);
                File.WriteAllLines(FileName, lines);
            }
        }
        private List<string> ReadLines() {
            return File.Exists(FileName) ? File.ReadAllLines(FileName).ToList() : new List<string>();
        }
        private int FindSection(List<string> lines) {
            // Headers are matched after trimming, and only the first match counts.
            return lines.FindIndex(l => l.Trim() == "[" + Section + "]");
        }
        // The index just past the section's last line: the next section, or the end of the file.
        private int SectionEnd(List<string> lines, int start) {
            var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            return end < 0 ? lines.Count : end;
        }
        private int FindKey(List<string> lines, int start, string key) {
            if (start < 0) {
                return -1;
            }
            // Example: with lines [A], x=1, [B], x=2 and Section B, start is 2 and the end is 4,
            // so only index 3 is searched.
            return lines.FindIndex(start + 1, SectionEnd(lines, start) - start - 1, l => l.StartsWith(key + "="));
        }
    }
}
