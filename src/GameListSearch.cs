namespace IV_Play
{
    /// <summary>
    /// Type-to-search for the game list: typed characters are collected until search_timeout ms
    /// pass without a key, and each one selects the first game whose description starts with the
    /// text typed so far (the list's own SearchAndSelect).
    /// </summary>
    public class GameListSearch
    {
        private readonly GameList _gameList;
        private readonly System.Text.StringBuilder _searchText = new();
        private DateTime _lastKeyTime = DateTime.MinValue;

        public GameListSearch(GameList gameList)
        {
            _gameList = gameList;
        }

        /// <summary>
        /// True while typed text is being collected, so Escape ends the search first.
        /// </summary>
        public bool IsActive => _searchText.Length > 0 && (DateTime.Now - _lastKeyTime).TotalMilliseconds < SettingsManager.search_timeout;

        public void Search(char c)
        {
            // A pause longer than the timeout starts a new search.
            if (!IsActive) _searchText.Clear();

            _searchText.Append(c);
            _lastKeyTime = DateTime.Now;
            Logger.LogDebug($"[Search] '{_searchText}'");
            _gameList.SearchAndSelect(_searchText.ToString(), false);
        }

        public void EndSearch()
        {
            _searchText.Clear();
        }
    }
}
