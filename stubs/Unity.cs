/*
 * Stand-in for the Unity engine (UnityEngine, .UI, .EventSystems, .Rendering) and TextMeshPro,
 * which cannot be had here: the members that the plugin and the other stand-ins call, each doing
 * the plain thing. Destroy works at once, AddComponent runs Awake, and the host advances the
 * clocks in Time one frame at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;
        public string name;

        /// <summary>
        /// Unity's null test: false for null and for a destroyed object.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.m_destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// A GameObject takes its children and components with it; each behaviour runs OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Everything here happens within the call. Unity's Destroy instead waits until the end
            // of the current frame. So here an object tests false straight after Destroy, and a
            // GameObject's children and components are already gone.
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.m_components.ToArray()) Destroy(component);
            }
            (obj as MonoBehaviour)?.Message("OnDestroy");
            if (obj is Component part) part.gameObject.m_components.Remove(part);
            if (obj is Transform transform) transform.SetParent(null);
            obj.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            m_components.Add(component);
            (component as MonoBehaviour)?.Message("Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var level = transform; level; level = level.parent)
                if (level.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs a Unity message such as Awake or OnDestroy, whatever its access.
        /// </summary>
        internal void Message(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    /// <summary>
    /// Positions are plain world positions; a parent only groups its children.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and no position ever changes, which matches Unity only for
        /// true. In Unity, false keeps the local position, so the world position shifts to follow
        /// the new parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?.m_children.Remove(this);
            this.parent = parent;
            parent?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot, anchorMin, anchorMax, sizeDelta, anchoredPosition;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public class Sprite : Object { }

    public class Material : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1f;
    }

    public class Camera : MonoBehaviour
    {
        public static Camera main;
        public float fieldOfView = 60f;

        /// <summary>
        /// Any camera that wakes becomes main, and the latest one wins. Unity's Camera.main is the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public void Awake() => main = this;

        /// <summary>
        /// A pinhole at the camera's position looking along +z: pixels from the bottom left, and
        /// the depth as z, negative behind the camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = position - transform.position;
            var focal = Screen.height * 0.5f / MathF.Tan(fieldOfView * MathF.PI / 360f);
            return new Vector3(Screen.width * 0.5f + focal * local.x / local.z, Screen.height * 0.5f + focal * local.y / local.z, local.z);
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Takes the rectangle to fill its canvas's screen with its pivot in the middle.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam and the rectangle's own size and pivot are ignored, and the result is always
            // true. Unity projects through cam onto the rectangle's plane and returns false when
            // that plane is missed. With scaleFactor 2 on a 1920 by 1080 screen, point (1920,
            // 1080) gives (960, 540) times 0.5, that is (480, 270).
            var scale = rect.gameObject.GetComponentInParent<Canvas>()?.scaleFactor ?? 1f;
            localPoint = (screenPoint - new Vector2(Screen.width, Screen.height) * 0.5f) * (1f / scale);
            return true;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double realtimeSinceStartupAsDouble { get; private set; }

        /// <summary>
        /// The host advances every clock by one frame.
        /// </summary>
        public static void Step(float seconds)
        {
            deltaTime = unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            realtimeSinceStartupAsDouble += seconds;
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public enum KeyCode { None = 0, Space = 32, E = 101, F = 102, G = 103, R = 114 }

    /// <summary>
    /// As record structs, Vector2 and Vector3 compare exactly with ==. In Unity, == counts vectors
    /// less than about 0.00001 apart as equal.
    /// </summary>
    public record struct Vector2(float x, float y)
    {
        public static Vector2 down => new(0f, -1f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color yellow => new(1f, 0.92156863f, 0.015686275f, 1f);
    }

    public static class Mathf
    {
        public static float Sin(float f) => MathF.Sin(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class InputField : MonoBehaviour
    {
        public bool isFocused;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center = 514 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class TMP_InputField : MonoBehaviour
    {
        public bool isFocused;
    }
}
