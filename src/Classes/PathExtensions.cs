namespace IV_Play.Classes
{
    public static class PathExtensions
    {
        /// <summary>
        /// Gives a path inside the program's folder in the ".\sub\folder" form the settings file
        /// uses, so the settings keep working when the whole folder moves. A path outside the
        /// program's folder is returned as a full path.
        /// </summary>
        public static string AsRelativePath(this string path)
        {
            if (string.IsNullOrEmpty(path)) return path;

            // A path that is already relative is taken as relative to the program's folder.
            string fullPath = Path.GetFullPath(Path.Combine(Application.StartupPath, path));
            string baseDir = Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return "." + Path.DirectorySeparatorChar + fullPath.Substring(baseDir.Length);
            }

            // The program's folder itself
            if (fullPath.Equals(baseDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return ".";
            }

            return fullPath;
        }
    }
}
