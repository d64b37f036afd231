using System;
using Mirror;
using UnityEngine;


public static partial class BonemasterVisual
{
    /// <summary>One clip playing on one renderer; KillAtEnd removes the object after the last frame (one-shots).</summary>
    public sealed class Anim
    {
        public SpriteRenderer R;
        /// <summary>
        /// Then is the loop that follows a one-shot; null means hold the last frame or, with
        /// KillAtEnd, destroy the object.
        /// </summary>
        public Sprite[] Frames, Then;
        /// <summary>
        /// Times on the Now clock; a future Start holds frame 0.
        /// </summary>
        public float Fps, Start;
        public bool Loop, KillAtEnd;
    }

    /// <summary>One plate (true or false): a wisp flies in, then the ring and fill follow the server's flags.</summary>
    sealed class PlateView
    {
        public bool True;
        public Vector2 At, From;
        /// <summary>
        /// Times on the Now clock. Phase lies in 0..FLICKER_PERIOD.
        /// </summary>
        public float FlyFrom, FlyTo, Phase;
        /// <summary>
        /// Flags bits: 2 held, 8 revealed. Fill runs 0..10.
        /// </summary>
        public byte Flags, Fill;
        public GameObject Ring, FillDisc, Wisp;
        public SpriteRenderer RingRenderer, WispRenderer, FillRenderer;
        public Anim RingAnim, WispAnim;
        public Sprite[] Hover;
        public bool Landed;
        public LineRenderer Link;
        public GameObject[] Trail;
        public SpriteRenderer[] TrailRenderers;
        public Anim[] TrailAnims;
        public bool Revealed => (Flags & 8) != 0;
        public bool Held => (Flags & 2) != 0;
    }

    /// <summary>A blessing over its wearer, kept until `Until` passes.</summary>
    sealed class Blessing
    {
        public uint Player;
        public SpriteRenderer R;
        public Anim A;
        /// <summary>
        /// The blessing is removed on the first tick at or after this time.
        /// </summary>
        public float Until;
    }

    /// <summary>One soul pool and the end clip it switches to.</summary>
    sealed class SoulPoolView
    {
        public SpriteRenderer R;
        public Anim A;
        /// <summary>
        /// The end clip starts POOL_END_SECONDS before this time.
        /// </summary>
        public float EndAt;
        public Sprite[] End;
    }

    /// <summary>A telegraph shape and when it goes.</summary>
    struct Warning
    {
        public GameObject Shape;
        public float EndAt;
    }
}
