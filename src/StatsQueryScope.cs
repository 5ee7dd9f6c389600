namespace ChaosNight
{
    /// <summary>
    /// StatsQuery.Scope and StatsView.Scope: the host's current run, or the asking player's own
    /// lifetime on this computer.
    /// </summary>
    public static class StatsQueryScope
    {
        public const int Host = 0;
        public const int Player = 1;
    }
}
