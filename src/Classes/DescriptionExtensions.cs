namespace IV_Play.Classes
{
    public static class DescriptionExtensions
    {
        /// <summary>
        /// The description as the list sorts it: a leading "The ", "A " or "An " is dropped, as
        /// the letter jumps and the favourites order read titles (GameList.NormalizeTitle), so
        /// "The Simpsons" sorts and jumps under S. Case is left to the caller.
        /// </summary>
        public static string ToSortableDescription(this string description)
        {
            if (string.IsNullOrEmpty(description)) return "";

            if (description.StartsWith("The ", StringComparison.OrdinalIgnoreCase))
                return description.Substring(4);
            if (description.StartsWith("A ", StringComparison.OrdinalIgnoreCase))
                return description.Substring(2);
            if (description.StartsWith("An ", StringComparison.OrdinalIgnoreCase))
                return description.Substring(3);

            return description;
        }
    }
}
