// .NET members that the program calls and .NET Framework 4.8 lacks, with the same names and meaning,
// so that the call sites stay as written.
using System.Text;

namespace IV_Play
{
    internal static class NetFrameworkCompat
    {
        extension(Math)
        {
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        extension(File)
        {
            public static Task<string[]> ReadAllLinesAsync(string path, Encoding encoding) => Task.Run(() => File.ReadAllLines(path, encoding));
            public static Task WriteAllLinesAsync(string path, IEnumerable<string> contents, Encoding encoding) => Task.Run(() => File.WriteAllLines(path, contents, encoding));
            public static Task WriteAllTextAsync(string path, string contents) => Task.Run(() => File.WriteAllText(path, contents));
        }

        extension(Path)
        {
            public static string GetRelativePath(string relativeTo, string path)
            {
                // Ending the base with a separator makes Uri treat it as a folder; without it,
                // base C:\a\b and path C:\a\b\c would give "b\c" instead of "c".
                string from = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var relative = new Uri(from).MakeRelativeUri(new Uri(Path.GetFullPath(path)));
                // The relative URI escapes characters, such as spaces as %20, and separates with
                // '/', so both are turned back into file system form.
                string result = Uri.UnescapeDataString(relative.ToString()).Replace('/', Path.DirectorySeparatorChar);
                // A path equal to the base gives an empty relative URI, returned as ".".
                return result.Length == 0 ? "." : result;
            }
        }

        /// <summary>
        /// An empty string gives false rather than an index error.
        /// </summary>
        public static bool StartsWith(this string s, char value) => s.Length > 0 && s[0] == value;

        public static string[] Split(this string s, char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);

        /// <summary>
        /// The character is searched as a one-character string so that the comparison, such as
        /// ignoring case, applies.
        /// </summary>
        public static bool Contains(this string s, char value, StringComparison comparison) => s.IndexOf(value.ToString(), comparison) >= 0;

        /// <summary>
        /// A missing key gives defaultValue instead of throwing.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }
}
