/*
 * Flags enum of movement axes; Both, value 3, is Horizontal (1) ORed with Vertical (2).
 */
using System;

namespace CnControls
{
    [Flags]
    public enum ControlMovementDirection
    {
        Horizontal = 1,
        Vertical = 2,
        Both = 3,
    }
}
