// Stand-in for the Unity engine: live objects, game objects with components and child transforms,
// the engine's Awake and OnDestroy messages, textures read from PNG headers, sprites and asset
// bundles in the placeholder format. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        // Every object from its creation until Destroy, as the engine can find them by type.
        internal static readonly List<Object> Live = new List<Object>();

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; }

        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = original.Copy();
            copy.name += "(Clone)";
            return copy;
        }

        /// <summary>
        /// Unity destroys at the end of the frame and afterwards makes the object compare equal to
        /// null. This stub drops it from Live and sends OnDestroy at once, and the reference stays
        /// non-null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Live.Remove(obj);
            obj.Destroyed();
        }

        internal virtual void Destroyed()
        {
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        // No object here is ever inactive, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return _components.OfType<T>()
                .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in _components.Where(component => !(component is Transform)))
            {
                copy.Attach(component.Copy());
            }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal override void Destroyed()
        {
            foreach (Component component in _components)
            {
                Live.Remove(component);
                Send(component, "OnDestroy");
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            Send(component, "Awake");
        }

        private static void Send(Component component, string message)
        {
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        internal Component Copy()
        {
            // MemberwiseClone makes a shallow copy, so fields that point at other objects still
            // point at the originals, whereas Unity's Instantiate redirects references inside the
            // copied hierarchy. No constructor runs, hence the explicit add to Live.
            Component copy = (Component)MemberwiseClone();
            Live.Add(copy);
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        // Only local values are kept, with no world space, so worldPositionStays changes nothing.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }

        public bool IsChildOf(Transform parent)
        {
            return this == parent || (_parent != null && _parent.IsChildOf(parent));
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public sealed class Texture2D : Object
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        // Takes the size from the PNG header; the pixels are not kept, since nothing is drawn.
        public bool LoadImage(byte[] data)
        {
            // Unity's LoadImage also decodes JPG. Here only PNG data of at least 24 bytes is
            // accepted; other data gives false and leaves width and height as they were.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature))
            {
                return false;
            }
            width = ReadBigEndian(data, 16);
            height = ReadBigEndian(data, 20);
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // The pivot is given as a fraction of the rect and, as in the engine, read back in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public sealed class AssetBundle : Object
    {
        private string[] _modelNames;

        // The placeholder format: the names of the bundle's models, one a line.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] names = Encoding.UTF8.GetString(binary).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return names.Length == 0 ? null : new AssetBundle { _modelNames = names };
        }

        // Each model is a GameObject of its name carrying one Renderer.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(GameObject) || !_modelNames.Contains(name))
            {
                return null;
            }
            // Unity returns the same asset on each call; this stub builds a new GameObject every
            // time, and that object also joins Live.
            GameObject model = new GameObject(name);
            model.AddComponent<Renderer>();
            return model as T;
        }
    }

    public struct Rect
    {
        /// <summary>
        /// x and y are dropped, unlike Unity's Rect, which keeps them.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
            this.width = width;
            this.height = height;
        }

        public float width { get; }
        public float height { get; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static Vector3 zero => new Vector3();
        public static Vector3 one => new Vector3 { x = 1f, y = 1f, z = 1f };
    }

    public struct Quaternion
    {
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }
}
