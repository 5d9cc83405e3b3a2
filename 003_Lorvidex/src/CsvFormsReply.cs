/*
 * Checks a parsed reply tree made of dictionaries, lists, strings, booleans and integers, and
 * throws the one exception from Invalid on any mismatch. Each checker either returns the value in
 * the expected shape or throws, so callers can chain them down a reply. Copy makes a bounded deep
 * copy of the tree. Session and Revision compare reply fields with values the caller expects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Lorvidex
{
    internal static class CsvFormsReply
    {
        /// <summary>
        /// Every failing check throws this same exception with a fixed message, so callers cannot
        /// tell one failure cause from another.
        /// </summary>
        internal static InvalidOperationException Invalid() { return new InvalidOperationException("The CSV response could not be verified. Your previous review is kept."); }
        internal static object Get(Dictionary<String, Object> value, String key)
        {
            object item; if (value == null || !value.TryGetValue(key, out item)) throw Invalid(); return item;
        }
        internal static Dictionary<String, Object> Map(object value)
        {
            var map = value as Dictionary<String, Object>; if (map == null) throw Invalid(); return map;
        }
        internal static object[] Array(object value, Int32 maximum)
        {
            var list = value as IList; if (list == null || list.Count > maximum) throw Invalid(); var array = new object[list.Count]; list.CopyTo(array, 0); return array;
        }
        internal static String Text(object value, Int32 maximum = 32768, bool empty = true)
        {
            var text = value as String; if (text == null || (!empty && text.Length == 0)) throw Invalid();
            // Length counts code points, not UTF-16 units: a valid surrogate pair moves index
            // twice but length once. Unpaired surrogates throw, and so do control characters other
            // than tab, newline and carriage return. Example: with maximum 2, "a" followed by one
            // emoji gives length 2 and passes.
            var length = 0; for (var index = 0; index < text.Length; index += 1) { var current = text[index]; if (Char.IsHighSurrogate(current)) { if (index + 1 >= text.Length || !Char.IsLowSurrogate(text[++index])) throw Invalid(); } else if (Char.IsLowSurrogate(current) || (Char.IsControl(current) && current != '\t' && current != '\n' && current != '\r')) throw Invalid(); if (++length > maximum) throw Invalid(); }
            return text;
        }
        internal static String Id(object value, Int32 length = 32)
        {
            // The length is both the Text limit and the exact count in the pattern, and \A and \z
            // anchor the whole string. Only lowercase hex of exactly that length passes, 32
            // characters by default.
            var id = Text(value, length, false); if (!System.Text.RegularExpressions.Regex.IsMatch(id, "\\A[0-9a-f]{" + length + "}\\z")) throw Invalid(); return id;
        }
        internal static bool Bool(object value) { if (!(value is bool)) throw Invalid(); return (bool)value; }
        internal static Int64 Integer(object value, Int64 minimum, Int64 maximum)
        {
            // Only boxed Int32 or Int64 values are accepted; a double or a numeric string throws
            // even when it is in range.
            if (!(value is Int32) && !(value is Int64)) throw Invalid(); var result = Convert.ToInt64(value, CultureInfo.InvariantCulture); if (result < minimum || result > maximum) throw Invalid(); return result;
        }
        internal static void Equal(object value, String expected) { if (!(value is String) || (String)value != expected) throw Invalid(); }
        internal static void Keys(Dictionary<String, Object> value, params String[] keys)
        {
            // Equal counts plus the presence of every listed key means the dictionary holds
            // exactly these keys, provided the listed keys are distinct.
            if (value.Count != keys.Length) throw Invalid(); if (System.Array.Exists(keys, delegate(String key) { return !value.ContainsKey(key); })) throw Invalid();
        }
        internal static Dictionary<String, Object> Copy(Dictionary<String, Object> value)
        {
            // The nodes and bytes counters are shared by reference across the whole recursion, so
            // the limits apply to the entire tree and not to each branch.
            var nodes = 0; var bytes = 0; return (Dictionary<String, Object>)CopyValue(value, 0, ref nodes, ref bytes);
        }
        private static object CopyValue(object value, Int32 depth, ref Int32 nodes, ref Int32 bytes)
        {
            // The check throws when depth passes 12 or when more than 300000 values are visited in
            // total. Nulls, booleans and 32- or 64-bit integers are returned unchanged.
            if (depth > 12 || ++nodes > 300000) throw Invalid(); if (value == null || value is bool || value is Int32 || value is Int64) return value;
            // String sizes are measured as UTF-8 bytes by an encoder that throws on invalid text.
            // The running total of string and key bytes may not pass 6291456.
            var text = value as String; if (text != null) { bytes += new System.Text.UTF8Encoding(false, true).GetByteCount(text); if (bytes > 6291456) throw Invalid(); return text; }
            // Maps with more than 2000 entries throw, and each key must pass Text. The copy uses
            // ordinal key comparison.
            var map = value as Dictionary<String, Object>; if (map != null) { if (map.Count > 2000) throw Invalid(); var result = new Dictionary<String, Object>(StringComparer.Ordinal); foreach (var pair in map) { Text(pair.Key); bytes += System.Text.Encoding.UTF8.GetByteCount(pair.Key); if (bytes > 6291456) throw Invalid(); result.Add(pair.Key, CopyValue(pair.Value, depth + 1, ref nodes, ref bytes)); } return result; }
            // Any remaining value that is not an IList throws, and lists with more than 8000 items
            // throw. Lists are copied into object arrays.
            var list = value as IList; if (list == null || list.Count > 8000) throw Invalid(); var item = new object[list.Count]; for (var index = 0; index < list.Count; index += 1) item[index] = CopyValue(list[index], depth + 1, ref nodes, ref bytes); return item;
        }
        internal static String PathValue(object value)
        {
            // The path must start with a drive letter, as in C:\a.pdf, and be at most 240 code
            // points long, with no colon after the drive.
            var path = Text(value, 240, false); if (path.Length < 4 || !Char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0 || path.IndexOfAny(new [] { '\r', '\n', '\t', '\0' }) >= 0 || path.StartsWith("\\", StringComparison.Ordinal)) throw Invalid();
            // GetFullPath must return the same string, ignoring case, so any path it would
            // normalize throws, for example one with ".." segments or forward slashes. The
            // extension must be .pdf.
            var full = Path.GetFullPath(path); if (!String.Equals(full, path, StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetExtension(full), ".pdf", StringComparison.OrdinalIgnoreCase)) throw Invalid(); return full;
        }
        /// <summary>
        /// Both paths are validated, so an invalid expected path throws instead of returning false.
        /// </summary>
        internal static bool SamePath(object value, String expected) { return String.Equals(PathValue(value), PathValue(expected), StringComparison.OrdinalIgnoreCase); }
        internal static void Session(Dictionary<String, Object> reply, String session) { Equal(Get(reply, "session_id"), session); }
        internal static void Revision(Dictionary<String, Object> reply, Int32 revision) { if (Integer(Get(reply, "revision"), 0, Int32.MaxValue) != revision) throw Invalid(); }
    }
}
