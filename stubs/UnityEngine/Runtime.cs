/*
 * Stand-in for Unity's runtime services the plug-in calls: Time, Input (whose keys the host
 * presses and holds), Application.quitting, Resources, and the asset types Font, Sprite,
 * Texture2D, Canvas and CanvasGroup. Nothing is rendered.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, where the engine runs frames itself, here frameCount changes only through its
    /// internal setter, pressed keys stay down until the internal EndFrame, and quitting fires only
    /// from the internal Quit.
    /// </summary>
    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    /// <summary>Keys pressed count for the next frame step only; held keys stay until released.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool anyKeyDown { get { return Down.Count > 0; } }
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }

        /// <summary>The host presses a key: down for the coming frame, held until Release.</summary>
        public static void Press(KeyCode key) { Down.Add(key); Held.Add(key); }
        public static void Release(KeyCode key) { Held.Remove(key); }

        internal static void EndFrame() { Down.Clear(); }
    }

    public static class Application
    {
        public static event Action quitting;

        internal static void Quit() { if (quitting != null) quitting(); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.Live) if (o is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>The engine's builtin fonts, by file name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Types other than Font give null in this stub, while Unity also serves other builtin
            // resource types.
            if (typeof(T) != typeof(Font)) return null;
            return (T)(Object)new Font(path.Replace(".ttf", string.Empty));
        }
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public readonly int width;
        public readonly int height;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { _pixels[y * width + x] = color; }
        /// <summary>
        /// This stub leaves Apply empty, while Unity's Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, name = "sprite" };
        }
    }

    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310
    }
}
