// Stand-in for the Unity engine: only the members the plug-ins call, doing the plain work they
// expect (components on game objects, logging, colours, coroutines). See README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        public virtual string name { get { return _name; } set { _name = value; } }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            lock (_components) _components.Add(component);
        }

        internal void Detach(Component component)
        {
            lock (_components) _components.Remove(component);
        }

        public T GetComponent<T>() where T : class { return GetComponents<T>().FirstOrDefault(); }

        public T[] GetComponents<T>() where T : class
        {
            lock (_components) return _components.OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() where T : class { return gameObject.GetComponents<T>(); }
    }

    public class Transform : Component
    {
        private Transform _parent;
        public readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null) _parent.children.Remove(this);
                _parent = value;
                if (_parent != null) _parent.children.Add(this);
            }
        }

        /// <summary>The component of type T on the named descendant, or null.</summary>
        public T FindInChildren<T>(string childName) where T : class
        {
            foreach (var child in children)
            {
                var found = child.name == childName ? child.GetComponent<T>() : null;
                if (found == null) found = child.FindInChildren<T>(childName);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal double ResumeAt;
    }

    public class WaitForSeconds
    {
        public readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = this, Routine = routine };
            lock (Coroutines) Coroutines.Add(coroutine);
            Step(coroutine, Planetarium.GetUniversalTime());
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            lock (Coroutines) Coroutines.RemoveAll(x => x.Owner == this);
        }

        /// <summary>Runs the coroutine to its next yield; a WaitForSeconds waits in game time.</summary>
        internal static void Step(Coroutine coroutine, double now)
        {
            if (!coroutine.Routine.MoveNext())
            {
                lock (Coroutines) Coroutines.Remove(coroutine);
                return;
            }
            // Only a WaitForSeconds delays the routine; any other yielded value, including a
            // Coroutine or a nested IEnumerator, resumes it at the next step, whereas Unity waits
            // for a yielded coroutine to finish.
            var wait = coroutine.Routine.Current as WaitForSeconds;
            coroutine.ResumeAt = now + (wait != null ? wait.Seconds : 0);
        }

        internal static void StepAll(double now)
        {
            List<Coroutine> due;
            lock (Coroutines) due = Coroutines.Where(x => x.ResumeAt <= now).ToList();
            foreach (var coroutine in due) Step(coroutine, now);
        }
    }

    public static class Debug
    {
        /// <summary>Every logged line, in order; the host's log.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo;

        private static void Write(string prefix, object message)
        {
            var line = prefix + message;
            lock (Lines)
            {
                Lines.Add(line);
                if (Echo) Console.WriteLine(line);
            }
        }

        public static void Log(object message) { Write("[LOG] ", message); }
        public static void LogError(object message) { Write("[ERR] ", message); }
        public static void LogWarning(object message) { Write("[WRN] ", message); }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color red { get { return new Color(1, 0, 0); } }
        public static Color green { get { return new Color(0, 1, 0); } }
        public static Color yellow { get { return new Color(1, 0.92f, 0.016f); } }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0); } }

        /// <summary>
        /// All four channels are compared exactly, while Unity's Color equality allows tiny
        /// differences, so colours that Unity treats as equal can differ here.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object obj) { return obj is Color && this == (Color)obj; }

        public override string ToString()
        {
            // The five named colours print as their names here, while Unity prints every colour in
            // the RGBA form with three decimals used below.
            if (this == red) return "red";
            if (this == green) return "green";
            if (this == yellow) return "yellow";
            if (this == white) return "white";
            if (this == black) return "black";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public class Texture2D : Object
    {
        private readonly Color[,] _pixels;

        public Texture2D(int width, int height) { _pixels = new Color[width, height]; }

        public void SetPixel(int x, int y, Color color) { _pixels[x, y] = color; }
        public Color GetPixel(int x, int y) { return _pixels[x, y]; }
        /// <summary>
        /// This does nothing, while in Unity it uploads the pixels set so far to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string propertyName, Color color) { _colors[propertyName] = color; }
        public Color GetColor(string propertyName) { Color c; _colors.TryGetValue(propertyName, out c); return c; }
    }

    public class Renderer : Component
    {
        public Material material = new Material();
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Display
    {
        public static Display main = new Display();
        /// <summary>
        /// The size is fixed at 1920 by 1080 whatever the host's screen, while Unity reports the
        /// real rendering size.
        /// </summary>
        public int renderingWidth = 1920;
        public int renderingHeight = 1080;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
