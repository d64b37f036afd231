namespace VfxCore
{
    /// <summary>
    /// Draw-layer and sorting-order constants for effect parts. Ground marks
    /// sort on Default, back and front pieces sit on the body layer around
    /// the unit, and everything else takes a layer above every unit.
    /// </summary>
    public static class VfxLayers
    {
        public const string DEFAULT_LAYER      = "Default";
        public const string BODY_LAYER         = "PlayerEnem";
        public const string ABOVE_LAYER        = "AlwaysAbovePlayer";

        public const int OVERLAY_ORDER_BASE    = 32680;
        public const int GROUND_ORDER          = 6;
        public const int BACK_ORDER            = -20;
        public const int FRONT_ORDER           = 20;
        public const int ABOVE_ORDER           = 50;
        // Combat numbers stay above every other order used here.
        public const int NUMBER_ORDER          = 32740;

        /// <summary>
        /// Picking the layer and order for one part. Light takes Front's
        /// place when a Front part is present and Above's otherwise.
        /// </summary>
        public static void Resolve(VfxPart part, byte presentMask,
            out string layer, out int order)
        {
            switch (part)
            {
                case VfxPart.Ground:
                    layer = DEFAULT_LAYER;
                    order = GROUND_ORDER;
                    return;
                case VfxPart.Back:
                    layer = BODY_LAYER;
                    // Back and Front share the body layer, so -20 and +20 order them against each
                    // other and against anything else on that layer.
                    order = BACK_ORDER;
                    return;
                case VfxPart.Front:
                    layer = BODY_LAYER;
                    order = FRONT_ORDER;
                    return;
                case VfxPart.Light:
                    // This recurses only once, because Light never maps to Light.
                    Resolve(HasFront(presentMask) ? VfxPart.Front : VfxPart.Above,
                        presentMask, out layer, out order);
                    return;
                // Above and any value not listed here land on the above-unit layer.
                default:
                    layer = ABOVE_LAYER;
                    order = ABOVE_ORDER;
                    return;
            }
        }

        /// <summary>Whether the part shares the body sorter.</summary>
        public static bool InBodyGroup(VfxPart part, byte presentMask)
        {
            // This must agree with Resolve: Light joins the body group exactly when it takes
            // Front's layer.
            if (part == VfxPart.Light) return HasFront(presentMask);
            return part == VfxPart.Back || part == VfxPart.Front;
        }

        static bool HasFront(byte presentMask)
        {
            return (presentMask & VfxDef.Bit(VfxPart.Front)) != 0;
        }
    }
}
