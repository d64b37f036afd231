// Counting walk distance rather than a held key.
public static class RetaliationInputRules
{
        public const double HeldReportIntervalSeconds = 1;

        // Movement per frame below this does not count as walking.
        public const float MIN_WALK_DISTANCE = 0.3f;

        public static double AFK_SECONDS = 60;

        /// <summary>
        /// Infinity would pass the &gt;= test, so it is rejected explicitly along with NaN. 0.29
        /// does not count as walking; 0.3 does.
        /// </summary>
        public static bool CountsAsWalk(float distance) =>
                !float.IsNaN(distance) && !float.IsInfinity(distance) &&
                distance >= MIN_WALK_DISTANCE;
}
