namespace ProjectB
{
    /// <summary>
    /// What the player has done in a world: when each trigger was earned, time played and distance flown.
    /// </summary>
    public class GameMetricData
    {
        public long[] TriggerDates;
        /// <summary>
        /// GameOverlay reads TimePlayed as seconds and FlyMeters as meters.
        /// </summary>
        public float TimePlayed;
        public float FlyMeters;
    }
}
