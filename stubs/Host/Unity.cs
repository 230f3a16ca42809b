/*
 * Stand-in for the Unity engine, just the members the plugin calls: objects with instance ids,
 * game objects with components and a transform hierarchy, fonts, materials, a text mesh, canvas
 * and camera, a text generator that breaks lines at spaces by a simple width per character, and
 * the font engine's face loading. Members the plugin patches are virtual or not inlined, so a
 * Harmony patch fires under Mono.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the parts of the Unity engine the plugin uses: objects, game objects, transforms,
    /// fonts, canvas and camera, a text generator and the font engine. Each object gets an instance
    /// id counting up from 1. Object.ToString gives only the name, where Unity adds the type in
    /// parentheses.
    /// </summary>
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        public string name { get; set; }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name; }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }

        // typeof(RectTransform) among the components gives the object a RectTransform, as in Unity
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type t) { return Attach((Component)Activator.CreateInstance(t)); }
        Component Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); return c; }

        public Component GetComponent(Type t)
        {
            foreach (var c in components) if (t.IsInstanceOfType(c)) return c;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return (T)gameObject.GetComponent(typeof(T)); }
        public T GetComponentInParent<T>() where T : Component { return (T)GetComponentInParent(typeof(T)); }
        public Component GetComponentInParent(Type t)
        {
            for (Transform x = transform; x != null; x = x.parent)
            {
                var c = x.gameObject.GetComponent(t);
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Vector3 lossyScale
        {
            get { var s = parent != null ? parent.lossyScale : new Vector3(1, 1, 1); return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z); }
        }
        public void SetParent(Transform p) { parent = p; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        /// <summary>
        /// Here the rect always starts at 0,0 and is just sizeDelta. In Unity it depends on anchors
        /// and pivot, and its x and y are offsets from the pivot.
        /// </summary>
        public Rect rect { get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); } }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() { return "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size { get { return new Vector2(width, height); } }
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Round(float v) { return (float)Math.Round(v, MidpointRounding.ToEven); }
        public static int RoundToInt(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, where Unity reports the real screen or window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public class Material : Object { }

    public class Font : Object
    {
        public int fontSize { get; private set; }
        public int lineHeight { get; private set; }
        public bool dynamic { get; private set; }
        public Material material { get; private set; }

        // the first name stands for the OS font found; its line is 1.15 times its size
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames[0], fontSize = size, lineHeight = (int)Math.Round(size * 1.15), dynamic = true,
                              material = new Material { name = fontnames[0] + " Material" } };
        }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return CreateDynamicFontFromOSFont(new[] { fontname }, size); }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }
    public class MeshRenderer : Renderer { }

    public class TextMesh : Component
    {
        string m_Text;
        Font m_Font;
        public string text { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_Text; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_Text = value; } }
        public Font font { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_Font; } [MethodImpl(MethodImplOptions.NoInlining)] set { m_Font = value; } }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public class RenderTexture : Object
    {
        public int width, height;
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public Vector2 generationExtents;
        public HorizontalWrapMode horizontalOverflow;
        public bool resizeTextForBestFit;
    }

    public struct UILineInfo
    {
        public int startCharIdx;
    }

    public class TextGenerator
    {
        readonly List<UILineInfo> lineList = new List<UILineInfo>();
        public IList<UILineInfo> lines { get { return lineList; } }

        // each character takes half the font size; a wrapped line breaks at its last space that fits
        public bool Populate(string str, TextGenerationSettings settings)
        {
            lineList.Clear();
            // The font and resizeTextForBestFit in the settings are ignored here. Unity measures
            // the font's own glyphs and shrinks the text when best fit is on.
            float charW = Math.Max(1, settings.fontSize) * 0.5f;
            int perLine = Math.Max(1, (int)(settings.generationExtents.x / charW));
            int start = 0;
            lineList.Add(new UILineInfo { startCharIdx = 0 });
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '\n') { start = i + 1; lineList.Add(new UILineInfo { startCharIdx = start }); continue; }
                if (settings.horizontalOverflow != HorizontalWrapMode.Wrap || i - start < perLine) continue;
                int sp = str.LastIndexOf(' ', i, i - start);
                start = sp > start ? sp + 1 : i;
                lineList.Add(new UILineInfo { startCharIdx = start });
            }
            return true;
        }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum FontEngineError { Success = 0, Invalid_File_Path = 1, Invalid_File = 2 }

    public static class FontEngine
    {
        // the face is loaded from a font file by path, or from a Font the engine has no file for
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(string filePath) { return System.IO.File.Exists(filePath) ? FontEngineError.Success : FontEngineError.Invalid_File_Path; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(string filePath, int pointSize) { return LoadFontFace(filePath); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(Font font) { return font == null ? FontEngineError.Invalid_File : FontEngineError.Invalid_File_Path; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(Font font, int pointSize) { return LoadFontFace(font); }
    }
}
