// Stand-in for UnityEngine.Rendering.RenderPipelineManager: camera callbacks raised once per frame for
// each enabled camera (where Unity renders), with nothing rendered between them.
using System;

namespace UnityEngine.Rendering
{
    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;

        static RenderPipelineManager()
        {
            EngineLoop.FrameRendering += Render;
        }

        /// <summary>
        /// Empty on purpose, so that calling it runs the static constructor, which hooks Render
        /// into each frame.
        /// </summary>
        internal static void Touch() { }

        static void Render()
        {
            if (beginCameraRendering == null && endCameraRendering == null && beginFrameRendering == null && endFrameRendering == null) return;
            var context = new ScriptableRenderContext();
            Camera[] cameras = Camera.allCameras;
            Array.Sort(cameras, (a, b) => a.depth.CompareTo(b.depth));
            beginFrameRendering?.Invoke(context, cameras);
            foreach (Camera c in cameras)
            {
                beginCameraRendering?.Invoke(context, c);
                endCameraRendering?.Invoke(context, c);
            }
            endFrameRendering?.Invoke(context, cameras);
        }
    }
}
