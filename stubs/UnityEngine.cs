/*
 * Stand-in for the Unity engine (UnityEngine), which can't run here: objects with names,
 * GameObjects with components, copies and destruction, plain maths types and the frame clock that
 * the host advances. Only what the plug-in, its hooks and the example call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity keeps a C++ object behind each Object; here an Object is only a name and a destroyed
    /// flag.
    /// </summary>
    public class Object
    {
        private string _name;
        private bool _destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        /// A destroyed object compares equal to null, as the engine's objects do.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aDead = a is null || a._destroyed;
            bool bDead = b is null || b._destroyed;
            if (aDead || bDead)
                return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is null ? _destroyed : ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Copies the GameObject and its components; serializable class fields of a component,
        /// such as an ItemDrop's item data, are copied one level deep, so the copy owns its own.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.SetActive(false);
            foreach (Component component in original.m_components)
            {
                var clone = (Component)component.MemberwiseClone();
                foreach (FieldInfo field in clone.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    object value = field.GetValue(clone);
                    if (value != null && field.FieldType.IsClass && field.FieldType.IsSerializable
                        && !field.FieldType.IsGenericType && field.FieldType != typeof(string)
                        && !typeof(Object).IsAssignableFrom(field.FieldType))
                        field.SetValue(clone, CloneMethod.Invoke(value, null));
                }
                clone.gameObject = copy;
                clone.m_awoken = false;
                copy.m_components.Add(clone);
            }
            copy.SetActive(original.activeSelf);
            return copy;
        }

        /// <summary>
        /// Awake runs inside the first Instantiate, before the position and rotation are set here,
        /// so it still sees the original's placement. Unity places the copy before Awake runs.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Instantiate(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Destroys at once; a destroyed component leaves its GameObject.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity holds the actual destruction until the end of the current frame, so code
            // reading the object later in the same frame still sees it alive there, but not here.
            if (obj is null)
                return;
            obj._destroyed = true;
            if (obj is GameObject go)
                go.m_components.ForEach(c => c._destroyed = true);
            else if (obj is Component component)
                component.gameObject.m_components.Remove(component);
        }

        /// <summary>
        /// There are no scene loads here, so every object already lives on.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public class GameObject : Object
    {
        public readonly Transform transform = new Transform();
        public readonly List<Component> m_components = new List<Component>();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        /// <summary>
        /// Activating wakes the components that were added while the object was inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value)
                return;
            foreach (Component component in m_components.ToArray())
                component.WakeUp();
        }

        /// <summary>
        /// Calls the component's Awake at once on an active object, and on activation otherwise.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            if (activeSelf)
                component.WakeUp();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                    return found;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool m_awoken;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Transform transform => gameObject.transform;

        internal void WakeUp()
        {
            if (m_awoken)
                return;
            m_awoken = true;
            GetType()
                .GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>
    /// This is a plain class with no parent or children here, while Unity's Transform is a
    /// Component in a hierarchy.
    /// </summary>
    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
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

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Min(1f, Math.Max(0f, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    /// <summary>
    /// The frame clock: the host's frame loop advances both values.
    /// </summary>
    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public class Texture2D : Object
    {
        public int width;
        public int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Takes the size from a PNG's header; false when the data is not a PNG.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24)
                return false;
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                    return false;
            }
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;

        /// <summary>
        /// The rect and pivot are ignored and the sprite keeps only its texture, unlike Unity,
        /// where they set the sprite's area and origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// This is a plain class holding only its string, while Unity's UI Text is a component on a
    /// GameObject.
    /// </summary>
    public class Text
    {
        public string text;
    }
}
