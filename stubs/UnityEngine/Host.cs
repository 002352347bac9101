// A stand-in for the Unity engine: the player loop (frames of game time, messages, coroutines, clicks),
// the input, the screen and the camera. Host is its own class, not a Unity type: it lets the example
// and the tests do what the Unity editor and player do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        public static float step = 1f / 60;
        internal static float time;
        internal static List<GameObject> scene = new List<GameObject>();
        internal static List<Coroutine> routines = new List<Coroutine>();
        static List<(GameObject obj, float at)> doomed = new List<(GameObject, float)>();
        static bool press;
        static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Destroys every object but those kept by DontDestroyOnLoad, with their OnDestroy.
        /// </summary>
        public static void new_scene()
        {
            foreach (GameObject g in scene.Where(g => g.transform.parent == null && !g.persistent).ToList())
                destroy(g);
            doomed.Clear();
        }

        /// <summary>
        /// Keeps the object as an asset: out of the scene, never updated, found or clicked.
        /// </summary>
        public static GameObject prefab(GameObject g)
        {
            foreach (GameObject d in tree(g))
                scene.Remove(d);
            return g;
        }

        public static void run(float seconds)
        {
            for (float end = time + seconds; time < end;)
                frame();
        }

        /// <summary>
        /// Presses at a screen point in one frame and releases in the next.
        /// </summary>
        public static void click(float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0);
            press = true;
            frame();
            Input.up = true;
            frame();
            Input.up = false;
        }

        static void frame()
        {
            time += step;
            List<MonoBehaviour> live = scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                send(b, "Start");
            }

            if (press)
            {
                press = false;
                Vector3 p = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                GameObject hit = scene.Where(g => g.activeInHierarchy && hits(g, p)).OrderBy(g => g.transform.position.z).FirstOrDefault();
                foreach (MonoBehaviour b in hit?.components.OfType<MonoBehaviour>().ToList() ?? new List<MonoBehaviour>())
                    send(b, "OnMouseDown");
            }

            foreach (MonoBehaviour b in live.Where(b => !b.gameObject.destroyed))
                send(b, "Update");

            foreach (Coroutine c in routines.ToList())
            {
                if (c.owner.gameObject.destroyed)
                    c.done = true;
                else if (!c.done && (c.wait is WaitForSeconds w ? time >= w.until : c.wait is Coroutine n ? n.done : true))
                    advance(c);
            }
            routines.RemoveAll(c => c.done);

            foreach (var d in doomed.Where(d => d.at <= time).ToList())
            {
                doomed.Remove(d);
                destroy(d.obj);
            }
        }

        static bool hits(GameObject g, Vector3 p)
        {
            CircleCollider2D c = g.GetComponent<CircleCollider2D>();
            if (c == null)
                return false;
            float r = c.radius * Math.Abs(g.transform.scale);
            Vector3 d = g.transform.position - p;
            return d.x * d.x + d.y * d.y <= r * r;
        }

        /// <summary>
        /// Calls a message by name, private ones too; a behaviour without it is passed over.
        /// </summary>
        internal static object send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo m))
                methods[key] = m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static Coroutine start(MonoBehaviour owner, IEnumerator routine, string method)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine, method = method };
            routines.Add(c);
            advance(c);
            return c;
        }

        static void advance(Coroutine c)
        {
            if (c.routine.MoveNext())
                c.wait = c.routine.Current;
            else
                c.done = true;
        }

        static IEnumerable<GameObject> tree(GameObject g)
        {
            return new[] { g }.Concat(g.transform.children.SelectMany(c => tree(c.gameObject)));
        }

        /// <summary>
        /// A deep copy with children and components; a copied behaviour's fields that point into the
        /// original's hierarchy point into the copy's. Awake runs at once.
        /// </summary>
        internal static GameObject copy(GameObject src)
        {
            var map = new Dictionary<Object, Object>();
            GameObject g = copy(src, null, map);
            foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>())
                for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(b) is Object o && map.TryGetValue(o, out Object mine))
                            f.SetValue(b, mine);
            foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>().ToList())
                send(b, "Awake");
            return g;
        }

        static GameObject copy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject g = new GameObject(src.name);
            g.SetActive(src.activeSelf);
            g.transform.SetParent(parent);
            g.transform.position = src.transform.position;
            g.transform.localScale = src.transform.localScale;
            map[src] = g;
            foreach (Component c in src.components.Skip(1))
            {
                Component mine = (Component)c.clone();
                mine.gameObject = g;
                g.components.Add(mine);
                map[c] = mine;
            }
            foreach (Transform t in src.transform.children)
                copy(t.gameObject, g.transform, map);
            return g;
        }

        internal static void destroy_later(GameObject g, float t)
        {
            doomed.Add((g, time + t));
        }

        static void destroy(GameObject g)
        {
            if (g.destroyed)
                return;
            foreach (GameObject d in tree(g).ToList())
            {
                d.destroyed = true;
                foreach (Component c in d.components)
                    send(c, "OnDestroy");
                scene.Remove(d);
            }
            g.transform.SetParent(null);
        }
    }

    public static class Input
    {
        public static Vector3 mousePosition;
        internal static bool up;

        public static bool GetMouseButtonUp(int button)
        {
            // Only button 0 is ever reported here, and only in the frame after a Host.click press;
            // Unity reports every mouse button from the real input.
            return up && button == 0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1080 by 1920 in this stub, while Unity reports the real
        /// window size.
        /// </summary>
        public static int width = 1080, height = 1920;
    }

    /// <summary>
    /// An orthographic camera: 2 * orthographicSize world units over the screen's height.
    /// </summary>
    public class Camera : Component
    {
        public float orthographicSize = 5;

        /// <summary>
        /// Returns the first active camera found, whatever its tag; Unity returns the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float u = 2 * orthographicSize / Screen.height;
            // The point's z and the camera's rotation are ignored here, while Unity uses z as the
            // distance in front of the camera and applies the rotation.
            return transform.position + new Vector3((p.x - Screen.width / 2f) * u, (p.y - Screen.height / 2f) * u, 0);
        }
    }

    public class CircleCollider2D : Component
    {
        /// <summary>
        /// There is no offset here, and only the x scale of the object and its parents widens the
        /// circle in Host's hit test.
        /// </summary>
        public float radius = 0.5f;
    }
}
