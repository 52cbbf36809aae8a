// Stand-in for the Unity engine's camera, rendering and audio components (UnityEngine), written for
// this project. Rendering and audio keep their values only; the camera projects onto a 1080x1920 screen.
using System;

namespace UnityEngine
{
    public class Material : Object { }
    public class Sprite : Object { }
    public class AudioClip : Object { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }
    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        public int positionCount;
        [NonSerialized] public Vector3[] positions = Array.Empty<Vector3>();
        public void SetPositions(Vector3[] points) => positions = (Vector3[])points.Clone();
    }
    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// Clear does nothing here; Unity's removes all points of the trail.
        /// </summary>
        public void Clear() { }
    }

    public class AudioBehaviour : Behaviour { }
    public class AudioSource : AudioBehaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop here, while Unity's turns false once a non-looping clip
        /// has finished.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Screen
    {
        public static int width => 1080;
        public static int height => 1920;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        public static Camera main
        {
            get
            {
                foreach (var go in Engine.SceneObjects)
                    if (go.activeInHierarchy && go.CompareTag("MainCamera") && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
                return null;
            }
        }

        float TanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
        float Aspect => (float)Screen.width / Screen.height;

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float depth = p.z == 0f ? 1e-5f : p.z;
            float nx = p.x / (depth * TanHalf * Aspect), ny = p.y / (depth * TanHalf);
            return new Vector3((nx + 1f) / 2f * Screen.width, (ny + 1f) / 2f * Screen.height, p.z);
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            float nx = screen.x / Screen.width * 2f - 1f, ny = screen.y / Screen.height * 2f - 1f;
            var local = new Vector3(nx * TanHalf * Aspect, ny * TanHalf, 1f);
            var rotation = transform.rotation;
            return new Ray(transform.position + rotation * (local * nearClipPlane), rotation * local);
        }
    }
}
