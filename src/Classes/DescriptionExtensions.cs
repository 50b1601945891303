namespace IV_Play.Classes
{
    public static class DescriptionExtensions
    {
        /// <summary>
        /// The description as the list sorts it: without a leading article, as the letter jumps
        /// and the favourites order read titles (GameList.NormalizeTitle), so "The Simpsons" sorts
        /// and jumps under S. Case is left to the caller.
        /// </summary>
        public static string ToSortableDescription(this string description) => GameList.NormalizeTitle(description);
    }
}
