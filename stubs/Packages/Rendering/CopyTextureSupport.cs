// Stand-in for the engine's UnityEngine.Rendering.CopyTextureSupport: flags of the texture copies the GPU can do.
using System;

namespace UnityEngine.Rendering
{
    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        RTToTexture = 1,
    }
}
