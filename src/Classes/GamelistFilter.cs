using IV_Play.Classes;

namespace IV_Play
{
    /// <summary>
    /// The gamelists the list can be switched between, in cycle order: "Full", "Arcade", then the
    /// sections of custom_gamelist_ini sorted by name. Each value is what custom_gamelist is set to
    /// for that list ("Full" is the empty setting).
    /// </summary>
    public static class GamelistFilter
    {
        public static Dictionary<string, string> FilterOptions
        {
            get
            {
                var options = new Dictionary<string, string> { { "Full", "" }, { "Arcade", "Arcade" } };
                foreach (var name in CustomIniParser.Parse(SettingsManager.custom_gamelist_ini).Keys.OrderBy(k => k))
                {
                    options[name] = name;
                }
                return options;
            }
        }
    }
}
