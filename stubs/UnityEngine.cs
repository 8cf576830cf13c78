// Stand-in for the Unity engine: only the members SnowFix, the example and the other stand-ins call. Nothing is
// rendered: objects, textures and meshes just hold their data. A stand-in asset bundle is a text file
// naming the shaders it holds, one a line. Logs go to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();

        public string name;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return s_live.SelectMany(go => go.Components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Removes the object at once and only from the live list, unlike Unity, which destroys it
        /// after the current frame's updates.
        /// </summary>
        public static void Destroy(GameObject go)
        {
            s_live.Remove(go);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            s_live.Add(this);
        }

        public Transform transform { get; } = new Transform();

        // Runs the new component's Awake at once, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component { }

    public class MeshRenderer : Component { }

    public class Transform
    {
        public Vector3 position;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public override string ToString()
        {
            return String.Format("({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", x, y, z, w);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString()
        {
            return String.Format("RGBA({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000})", r, g, b, a);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        // 0-1 becomes 0-255.
        public static implicit operator Color32(Color c)
        {
            return new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        }

        private static byte Byte(float v)
        {
            return (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
        }

        public override string ToString()
        {
            return String.Format("RGBA({0}, {1}, {2}, {3})", r, g, b, a);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public class Shader : Object
    {
        private readonly string[] m_names;
        private readonly Rendering.ShaderPropertyType[] m_types;

        public Shader(string name, string[] names, Rendering.ShaderPropertyType[] types)
        {
            this.name = name;
            m_names = names;
            m_types = types;
        }

        public int GetPropertyCount()
        {
            return m_names.Length;
        }

        public string GetPropertyName(int i)
        {
            return m_names[i];
        }

        public Rendering.ShaderPropertyType GetPropertyType(int i)
        {
            return m_types[i];
        }
    }

    // Nothing is rendered, so a material holds no property values: each reads as its type's default.
    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>
        /// Only the shader is taken from the source here; Unity's copy also takes the source's
        /// keywords and property values.
        /// </summary>
        public Material(Material source) : this(source.shader) { }

        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];

        public float GetFloat(string name)
        {
            return 0f;
        }

        public Vector4 GetVector(string name)
        {
            return new Vector4();
        }

        public Texture GetTexture(string name)
        {
            return null;
        }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public Color GetPixel(int x, int y)
        {
            // Coordinates outside the texture throw here, unlike Unity, which clamps or wraps them
            // according to the texture's wrap mode.
            return m_pixels[y * width + x];
        }

        public void SetPixels(Color[] colors)
        {
            m_pixels = (Color[])colors.Clone();
        }

        // Uploads to the graphics card in the engine; nothing to do here.
        public void Apply() { }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// Getting vertices hands back the stored array itself, unlike Unity, which returns a new
        /// copy on each get.
        /// </summary>
        public Vector3[] vertices { get; set; }
        public int vertexCount => vertices.Length;
        public Color32[] colors32 { get; set; }
    }

    public class AssetBundle : Object
    {
        private string[] m_shaderNames;

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws here, unlike Unity, which logs an error and returns null.
            return new AssetBundle { m_shaderNames = File.ReadAllLines(path) };
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return m_shaderNames.Where(n => n.Trim().Length > 0).Select(n => new Shader(n.Trim(), new string[0], new Rendering.ShaderPropertyType[0])).OfType<T>().ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }
}
