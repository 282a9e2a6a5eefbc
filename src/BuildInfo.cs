namespace LanroLio
{
    /// <summary>Values fixed when the launcher is built.</summary>
    static class BuildInfo
    {
        // The game's website; launcher.ini's server= overrides it (see Settings.Load).
        public const string ServerUrl = "https://www.lanrolio.example/";
    }
}
