using System;

namespace VfxCore
{
    public static class VfxClock
    {
        /// <summary>
        /// Which strip cell an effect shows at a given age.
        ///
        /// A one-shot holds its last frame for <c>lingerMs</c> and fades over
        /// its last part, looping effects carry no alpha and honour the stop
        /// time. Returns -1 when the effect is gone.
        /// </summary>
        public static int Sample(VfxDef def, float elapsedMs, float stopMs, out float alpha)
        {
            alpha = 1f;
            // Zero frames or zero Ms would divide by zero below, so such an effect counts as gone.
            if (def == null || def.Frames <= 0 || def.Ms <= 0) return -1;
            if (elapsedMs < 0f) return -1;

            float frameMs = def.Ms;

            if (def.Loop)
            {
                // A negative stopMs means no stop. A looping effect ends at its stop with no
                // linger fade.
                if (stopMs >= 0f && elapsedMs >= stopMs) return -1;
                // For example, at 50 ms per frame over 6 frames, 420 ms gives cell 8 % 6 = 2.
                return (int)(elapsedMs / frameMs) % def.Frames;
            }

            if (def.HasHold)
                return SampleHold(def, elapsedMs, stopMs, out alpha);

            // Without a hold, a stop before the strip ends cuts the effect at once and skips the
            // linger.
            if (stopMs >= 0f && elapsedMs >= stopMs) return -1;

            float length = def.Frames * frameMs;
            if (elapsedMs < length)
                return Math.Min((int)(elapsedMs / frameMs), def.Frames - 1);

            return Linger(def, elapsedMs - length, def.Frames - 1, out alpha);
        }

        /// <summary>
        /// Length of a one-shot from its first frame to the first lingering
        /// one, on the clock <see cref="Sample"/> reads, so an effect placed
        /// on a beat stays on it.
        /// </summary>
        public static float OneShotLengthMs(VfxDef def)
        {
            // For example, 12 frames at 40 ms give 480 ms.
            return def.Frames * (float)def.Ms;
        }

        static int SampleHold(VfxDef def, float elapsedMs, float stopMs, out float alpha)
        {
            alpha = 1f;
            float frameMs = def.Ms;
            // For example, with 10 frames, HoldFrom 3 and HoldTo 5, cells 0-2 enter, cells 3-5
            // loop (hold 3), and cells 6-9 exit (rest 4).
            int hold = def.HoldTo - def.HoldFrom + 1;
            int rest = def.Frames - def.HoldTo - 1;

            float entryMs = def.HoldFrom * frameMs;
            // a stop that lands inside the entry is applied after it.
            float covered = stopMs >= 0f ? Math.Max(stopMs, entryMs) : float.PositiveInfinity;

            if (elapsedMs < entryMs)
                return (int)(elapsedMs / frameMs);

            // With no stop, covered is infinite and the hold loops for as long as the effect is
            // sampled.
            if (elapsedMs < covered)
                return def.HoldFrom + (int)((elapsedMs - entryMs) / frameMs) % hold;

            float exitMs = elapsedMs - covered;
            float restMs = rest * frameMs;
            if (exitMs < restMs)
                return def.HoldTo + 1 + (int)(exitMs / frameMs);

            return Linger(def, exitMs - restMs, def.Frames - 1, out alpha);
        }

        static int Linger(VfxDef def, float afterEndMs, int lastFrame, out float alpha)
        {
            alpha = 1f;
            float linger = def.LingerMs;
            // LingerMs of zero or less means the effect is gone the moment the strip ends.
            if (linger <= 0f || afterEndMs >= linger) return -1;

            // Alpha stays 1 for the first two thirds of the linger, then falls linearly. With
            // LingerMs 300 it is 1 up to 200 ms past the end and 0.5 at 250 ms.
            alpha = Math.Min(1f, 3f * (linger - afterEndMs) / linger);
            return lastFrame;
        }
    }
}
