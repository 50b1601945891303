namespace IV_Play.Classes
{
    /// <summary>
    /// This class contains constants that are used throughout the application.
    /// These constants are used to improve readability and maintainability of the code.
    /// </summary>
    public static class Constants
    {
        // Core Application Constants
        /// <summary>
        /// The version of the database schema.  This should be incremented when the schema changes,
        /// and the database should be rebuilt.
        /// </summary>
        public const int DB_SCHEMA_VERSION = 23;

        /// <summary>
        /// The version of the binary gamelist cache format.
        /// </summary>
        public const int GAMELIST_CACHE_VERSION = 11;

        /// <summary>
        /// The version of the persistent software list index format.
        /// </summary>
        public const int SOFTLIST_INDEX_VERSION = 2;

        // UI Constants
        /// <summary>
        /// The default width of the main application window.
        /// </summary>
        public const int DEFAULT_WINDOW_WIDTH = 1015;

        /// <summary>
        /// The default height of the main application window (including menu).
        /// </summary>
        public const int DEFAULT_WINDOW_HEIGHT = 432;

        /// <summary>
        /// The aspect ratio for maintaining screenshot proportions.
        /// </summary>
        public const double ASPECT_RATIO = 2.35;

        /// <summary>
        /// The amount to scroll per mouse wheel click.
        /// </summary>
        public const int MOUSE_WHEEL_SCROLL_AMOUNT = 1;

        /// <summary>
        /// Scrollbar width in pixels.
        /// </summary>
        public const float SCROLLBAR_WIDTH = 12f;

        /// <summary>
        /// Scrollbar right padding in pixels.
        /// </summary>
        public const float SCROLLBAR_PADDING = 8f;

        /// <summary>
        /// Maximum number of items in filter history dropdown.
        /// </summary>
        public const int FILTER_HISTORY_COUNT = 3;

        // Properties Form Constants
        /// <summary>
        /// Number of preview ROMs to show in properties form.
        /// </summary>
        public const int PROPERTIES_MAX_ROMS_TO_SHOW = 20;
    }
}
