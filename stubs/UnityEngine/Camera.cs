// Stand-in for the Unity engine: cameras project points to and from the screen; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }

        public void Render() { }

        // Half the view's height and width at one unit in front (perspective) or in all (orthographic).
        void HalfExtents(out float halfWidth, out float halfHeight)
        {
            halfHeight = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            halfWidth = halfHeight * Screen.width / Screen.height;
        }

        // x, y in pixels from the bottom left; z the distance in front of the camera in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            HalfExtents(out float hw, out float hh);
            float depth = orthographic ? 1f : v.z;
            return new Vector3((v.x / (depth * hw) + 1f) * 0.5f * Screen.width, (v.y / (depth * hh) + 1f) * 0.5f * Screen.height, v.z);
        }

        // The ray from the near plane through a pixel (bottom-left origin).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            HalfExtents(out float hw, out float hh);
            float nx = pos.x / Screen.width * 2f - 1f, ny = pos.y / Screen.height * 2f - 1f;
            Quaternion rotation = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + rotation * new Vector3(nx * hw, ny * hh, nearClipPlane), rotation * Vector3.forward);
            Vector3 dir = new Vector3(nx * hw, ny * hh, 1f);
            return new Ray(transform.position + rotation * (dir * nearClipPlane), rotation * dir);
        }
    }
}
