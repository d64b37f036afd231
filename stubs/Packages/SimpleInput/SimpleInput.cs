// Stand-in for the SimpleInput asset's SimpleInput: its switch that blocks the engine's input axes while it says so.
using System;

public static class SimpleInput
{
    public static Func<bool> UnityAxesBlocked { get; set; }
}
