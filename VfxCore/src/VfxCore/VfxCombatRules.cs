namespace VfxCore
{
    /// <summary>
    /// Rules around skill effects, kept apart so they can be tested on their
    /// own. One decides when projectiles wait during an attack, and one
    /// attaches a damage number to the shot it belongs to.
    /// </summary>
    public static class VfxCombatRules
    {
        /// <summary>
        /// Longest time after a shot is born that a damage number can still
        /// be tied to it.
        /// </summary>
        public const float MAX_HOLD_SECONDS = 1.5f;

        /// <summary>
        /// How far a number's animation frame can be from the frame the shot
        /// was born on, either way.
        /// </summary>
        public const int MAX_FRAME_GAP = 1;

        /// <summary>
        /// Floating numbers one projectile may start on its target.
        /// </summary>
        public const int MAX_NUMBERS_PER_SHOT = 1;

        // Round-trip time, in seconds, above which fast mode turns on and
        // below which it turns off again. The gap between the two limits
        // keeps it from flipping every time the readings cross one of them.
        const double FAST_MODE_ON_RTT  = 0.15;
        const double FAST_MODE_OFF_RTT = 0.12;

        /// <summary>
        /// This one static flag is shared by every caller and keeps its value until ResetFastMode.
        /// </summary>
        static bool fastMode;

        public static bool FastModeForAttack(double rtt)
        {
            // Between 0.12 and 0.15 the previous state is kept. Readings of 0.16, 0.13 and 0.11
            // give on, on, off.
            if (rtt > FAST_MODE_ON_RTT) fastMode = true;
            else if (rtt < FAST_MODE_OFF_RTT) fastMode = false;
            return fastMode;
        }

        public static void ResetFastMode()
        {
            fastMode = false;
        }

        /// <summary>
        /// Healing and buff impacts carry the caster as their target. Zero is
        /// an impact with no caster, so it never counts as self.
        /// </summary>
        public static bool ImpactIsSelfBuffRepeat(int fromId, int toId)
        {
            return fromId != 0 && fromId == toId;
        }

        /// <summary>
        /// Whether a number shown over a target is the damage number a shot
        /// travels with.
        /// </summary>
        public static bool NumberBelongsToShot(
            uint shotAttackerNetId, int shotTargetId,
            int shotBornFrame, float shotBornTime, int shotHeldCount,
            uint attackerNetId, int targetId,
            int jobFrame, float now)
        {
            // A zero net id is an unknown attacker and never matches, even when both ids are zero.
            if (attackerNetId == 0u || shotAttackerNetId == 0u
                || attackerNetId != shotAttackerNetId) return false;
            if (targetId != shotTargetId
                || shotHeldCount >= MAX_NUMBERS_PER_SHOT) return false;
            // Times are in seconds. A shot born at 10.0 rejects numbers from 11.6 onward, since
            // 1.6 is over 1.5.
            if (now - shotBornTime > MAX_HOLD_SECONDS) return false;

            // Anything further than a frame from the shot is some other
            // number on the same target.
            int gap = jobFrame - shotBornFrame;
            // With a born frame of 40, frames 39 to 41 match.
            return gap >= -MAX_FRAME_GAP && gap <= MAX_FRAME_GAP;
        }
    }
}
