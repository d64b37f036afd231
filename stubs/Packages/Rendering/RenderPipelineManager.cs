// Stand-in for the engine's UnityEngine.Rendering.RenderPipelineManager: at the end of each frame every enabled camera
// "renders" (nothing is drawn), with these events before and after it.
using System;

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        static RenderPipelineManager()
        {
            StandIn.Loop.PostLateUpdate += () =>
            {
                foreach (Camera camera in Camera.allCameras)
                {
                    beginCameraRendering?.Invoke(default, camera);
                    endCameraRendering?.Invoke(default, camera);
                }
            };
        }
    }
}
