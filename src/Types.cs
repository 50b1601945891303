/*
 * Shared enums, delegates and a struct used across the application, with an explicit numeric value
 * on every enum member.
 */
using System;

namespace IV_Play
{
    public enum ArtType
    {
        snap = 0,
        flyer = 1
    }

    public delegate void ConfigFormSaved(object sender, EventArgs e);

    public enum DisplayModeEnum
    {
        Description = 0,
        DescriptionAndYear = 1,
        DescriptionAndManufacturer = 2,
        DescriptionYearAndManufacturer = 3
    }

    public enum FavoritesMode
    {
        Games = 0,
        FavoritesAndGames = 1,
        Favorites = 2
    }

    public delegate void GameListChanged(object sender, EventArgs e);

    public enum IconSizeMode
    {
        Regular = 0,
        Large = 1
    }

    public enum InfoScrollMode
    {
        Line = 0,
        Page = 1,
        All = 2
    }

    /// <summary>
    /// The four ints keep their declared order under default sequential struct layout, matching the
    /// Left, Top, Right, Bottom order of a Win32 RECT.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    public enum SearchType
    {
        Name = 0,
        Description = 1,
        Driver = 2,
        Year = 3
    }

    public enum ThemeOverrideMode
    {
        None = 0,
        SuppressedByCycle = 1,
        SuppressedByUser = 2
    }
}
