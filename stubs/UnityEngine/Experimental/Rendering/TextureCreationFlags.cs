// Stand-in for UnityEngine.Experimental.Rendering.TextureCreationFlags.
using System;

namespace UnityEngine.Experimental.Rendering
{
    [Flags]
    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1,
        DontInitializePixels = 4,
        Crunch = 64
    }
}
