// Stand-in for UnityEngine.Camera (an axis-aligned orthographic projection on the fixed Screen) and RectTransformUtility.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (!camera.enabled) continue;
                    // When no enabled camera is tagged MainCamera, this falls back to the first
                    // enabled camera, where Unity's Camera.main gives null.
                    if (camera.gameObject.tag == "MainCamera") return camera;
                    first ??= camera;
                }
                return first;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var cameras = new List<Camera>();
                foreach (Camera camera in FindObjectsOfType<Camera>())
                    if (camera.enabled) cameras.Add(camera);
                return cameras.ToArray();
            }
        }

        /// <summary>
        /// Every camera is treated as orthographic and unrotated, whatever orthographic is set to.
        /// Unity projects through the camera's real settings and transform.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            float halfHeight = orthographicSize, halfWidth = halfHeight * aspect;
            return new Vector3(
                c.x + (position.x / Screen.width * 2f - 1f) * halfWidth,
                c.y + (position.y / Screen.height * 2f - 1f) * halfHeight,
                c.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            float halfHeight = orthographicSize, halfWidth = halfHeight * aspect;
            return new Vector3(
                ((position.x - c.x) / halfWidth + 1f) * 0.5f * Screen.width,
                ((position.y - c.y) / halfHeight + 1f) * 0.5f * Screen.height,
                position.z - c.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position) =>
            ScreenToWorldPoint(new Vector3(position.x * Screen.width, position.y * Screen.height, position.z));
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            Vector3 screen = cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            float planeZ = rect.position.z;
            Vector3 world = cam == null
                ? new Vector3(screenPoint.x, screenPoint.y, planeZ)
                : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, planeZ - cam.transform.position.z));
            Vector3 local = rect.InverseTransformPoint(new Vector3(world.x, world.y, planeZ));
            localPoint = new Vector2(local.x, local.y);
            // This always reports a hit, where Unity returns false when the screen ray misses the
            // rectangle's plane.
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>();
            if (rects.Length == 0) return new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            var corners = new Vector3[4];
            foreach (RectTransform r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 p = root.InverseTransformPoint(corner);
                    min = new Vector3(System.Math.Min(min.x, p.x), System.Math.Min(min.y, p.y), System.Math.Min(min.z, p.z));
                    max = new Vector3(System.Math.Max(max.x, p.x), System.Math.Max(max.y, p.y), System.Math.Max(max.z, p.z));
                }
            }
            return new Bounds(
                new Vector3((min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, (min.z + max.z) * 0.5f),
                new Vector3(max.x - min.x, max.y - min.y, max.z - min.z));
        }
    }
}
