using System.Reflection;

namespace IV_Play.Properties
{
    /// <summary>
    /// The program's built-in images and icons. The files sit in the Resources folder and are
    /// embedded in the assembly as "IV_Play.Resources.&lt;file name&gt;".
    /// </summary>
    internal static class Resources
    {
        private static Image _defaultBackground;

        /// <summary>
        /// The default background. One instance is kept, so callers can tell it apart from other
        /// backgrounds by reference.
        /// </summary>
        internal static Image Default_Background => _defaultBackground ??= LoadBitmap("Default_Background.png");

        internal static Icon IV_Play_Icon => LoadIcon("IV_Play_Icon.ico");

        internal static Bitmap Nonworking_Snap => LoadBitmap("Nonworking_Snap.png");

        internal static Bitmap nonworkingoverlay => LoadBitmap("nonworkingoverlay.png");

        internal static Icon default_parent => LoadIcon("default_parent.ico");

        internal static Icon default_clone => LoadIcon("default_clone.ico");

        internal static Icon default_nonworking => LoadIcon("default_nonworking.ico");

        private static Stream Open(string fileName) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream("IV_Play.Resources." + fileName);

        private static Bitmap LoadBitmap(string fileName)
        {
            // A Bitmap keeps reading from its stream, so it is copied into a new bitmap before the
            // stream is closed.
            using (var stream = Open(fileName))
            using (var image = new Bitmap(stream))
            {
                return new Bitmap(image);
            }
        }

        private static Icon LoadIcon(string fileName)
        {
            using (var stream = Open(fileName))
            {
                return new Icon(stream);
            }
        }
    }
}
