// Stand-in for the game engine's physics, rendering, text, camera, audio and input types:
// a plain engine, not the real one. Colliders and renderers are boxes; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>Local offset and size of the box this collider stands for.</summary>
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool isTrigger;
        private bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// The box ignores the transform's scale and does not rotate its size, unlike Unity, whose
        /// Collider.bounds encloses the scaled, rotated collider in world space.
        /// </summary>
        public Bounds bounds => new(transform.position + transform.rotation * center, size);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class Rigidbody : Component
    {
    }

    public class Renderer : Component
    {
        /// <summary>Local offset and size of the blank placeholder's bounds.</summary>
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Bounds bounds => new(transform.position + transform.rotation * center, size);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Font : Object
    {
        private Material m_material;
        public Material material => m_material ??= new Material { name = name };

        /// <summary>
        /// Always empty here, unlike Unity, which lists the fonts installed on the system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public string text { get; set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new();

        /// <summary>
        /// Only bundle assets and built-in resources are found, unlike Unity, which also returns
        /// scene objects and instantiated clones.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            AssetBundle.LoadedAssets.OfType<T>().Concat(s_builtin.Values.OfType<T>()).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            if (!s_builtin.TryGetValue(path, out Object found))
                s_builtin[path] = found = new T { name = path };
            return (T)found;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera without checking the MainCamera tag, which Unity's
        /// Camera.main requires.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f;
        public bool mute;
        public bool loop;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, whereas in Unity it turns false once a non-looping clip
        /// ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_noenv", "vehicle", "smoke"
        };

        public int value;

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (Vector3.Distance(c.ClosestPoint(position), position) <= radius) results[count++] = c;
            }
            return count;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            int count = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if (c.bounds.IntersectRay(origin, dir, out float distance) && distance <= maxDistance)
                    results[count++] = new RaycastHit { collider = c, distance = distance, point = origin + dir * distance };
            }
            return count;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        public List<AudioMixerGroup> groups = new();

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => g != null && g.name.StartsWith(subPath ?? "", StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
