// Stand-in for UnityEngine.Camera: a view (projection, view matrix, screen/viewport/world conversions)
// that renders nothing; Camera.main is the first enabled camera tagged MainCamera.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public int targetDisplay { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int eventMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }

        float? m_Aspect;

        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = null;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Mathf.RoundToInt(Screen.width * rect.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : Mathf.RoundToInt(Screen.height * rect.height);
        /// <summary>
        /// The origin is always zero here, whereas Unity offsets it by rect.x and rect.y scaled to
        /// screen pixels.
        /// </summary>
        public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;

        public static Camera main
        {
            get
            {
                foreach (Object o in EngineLoop.EnumerateLiveObjects(typeof(Camera), false))
                {
                    var c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        /// <summary>
        /// Always null here, whereas Unity returns the camera being rendered during render
        /// callbacks.
        /// </summary>
        public static Camera current => null;

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Object o in EngineLoop.EnumerateLiveObjects(typeof(Camera), false))
                    if (((Camera)o).enabled) list.Add((Camera)o);
                return list.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        Matrix4x4? m_Projection;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        public void ResetProjectionMatrix() => m_Projection = null;

        /// <summary>
        /// Read-only here, whereas Unity also lets this matrix be set and reset.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix
            => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>
        /// Built from this frame's matrices, whereas Unity returns the previous frame's
        /// view-projection.
        /// </summary>
        public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w != 0f ? clip.w : 1f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 local = ViewportToLocal(position.x, position.y) * position.z;
            if (orthographic) local = new Vector3(local.x / Mathf.Max(position.z, 1e-6f), local.y / Mathf.Max(position.z, 1e-6f), position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ViewportToWorldPoint(new Vector3(position.x / Mathf.Max(1, pixelWidth), position.y / Mathf.Max(1, pixelHeight), position.z));

        public Vector3 ScreenToViewportPoint(Vector3 position)
            => new Vector3(position.x / Mathf.Max(1, pixelWidth), position.y / Mathf.Max(1, pixelHeight), position.z);

        public Vector3 ViewportToScreenPoint(Vector3 position)
            => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        // Point at unit distance along the view for a viewport position (camera space, +Z forward).
        Vector3 ViewportToLocal(float vx, float vy)
        {
            if (orthographic)
                return new Vector3((vx * 2f - 1f) * orthographicSize * aspect, (vy * 2f - 1f) * orthographicSize, 1f);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3((vx * 2f - 1f) * t * aspect, (vy * 2f - 1f) * t, 1f);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 local = ViewportToLocal(position.x, position.y);
            Quaternion rot = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + rot * new Vector3(local.x, local.y, nearClipPlane), rot * Vector3.forward);
            Vector3 dir = rot * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>
        /// Render and RenderWithShader do nothing here, whereas Unity renders the camera once when
        /// they are called.
        /// </summary>
        public void Render() { }
        public void RenderWithShader(Shader shader, string replacementTag) { }
        /// <summary>
        /// Copies only these settings and the pose, whereas Unity's CopyFrom copies every camera
        /// setting, such as rect and the cull distances.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            cullingMask = other.cullingMask;
            depth = other.depth;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}
