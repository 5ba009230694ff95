// Stand-in for the Unity engine (not Unity's code): the frame loop, copying and destroying objects, the console
// input device (click, key, type, wait, show) and the text screen that prints the scene.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using TMPro;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<GameObject> toDestroy = new List<GameObject>();
        internal static bool quit;
        static readonly MainThreadContext context = new MainThreadContext();
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static bool inputEnded;
        static float waitUntil;
        static string showPath;
        static DateTime lastFrame = DateTime.Now;

        /// <summary>Reads one console command a line and runs frames at about 60 a second until Quit or the end of input.</summary>
        public static void Run(TextReader input)
        {
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                    commands.Enqueue(line);
                inputEnded = true;
            }) { IsBackground = true }.Start();

            while (!quit)
            {
                Step();
                if (inputEnded && commands.IsEmpty && Time.time >= waitUntil)
                    quit = true;
                Thread.Sleep(Math.Max(0, 16 - (int)(DateTime.Now - lastFrame).TotalMilliseconds));
            }
            foreach (MonoBehaviour b in Behaviours())
                Call(b, "OnApplicationQuit");
        }

        /// <summary>One frame: a console command, awaited continuations, Start, Update, LateUpdate, show, then destroys.</summary>
        public static void Step()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            DateTime now = DateTime.Now;
            // Wall-clock time since the last Step, with no upper limit. Unity caps deltaTime at
            // Time.maximumDeltaTime. After a long pause or a blocking call, the stub's Time.time
            // therefore jumps further than Unity's would.
            Time.deltaTime = (float)(now - lastFrame).TotalSeconds;
            Time.time += Time.deltaTime;
            lastFrame = now;
            Input.keyDown = null;
            Input.mouseDown = false;
            EventSystem.hit = null;
            if (Time.time >= waitUntil && commands.TryDequeue(out string command))
                Apply(command);
            context.RunPosted();

            List<MonoBehaviour> behaviours = Behaviours();
            // Start runs for every behaviour on an active object that has not started yet, whether
            // or not it is enabled. Unity calls Start only on enabled scripts, just before their
            // first Update, so a disabled behaviour starts earlier here.
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (string method in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour b in behaviours)
                {
                    if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy)
                        Call(b, method);
                }
            }
            if (showPath != null)
                Show();
            Flush();
        }

        static void Flush()
        {
            foreach (GameObject go in toDestroy.ToList())
            {
                if (!go.destroyed)
                    (go.transform.parentTransform is null ? roots : go.transform.parentTransform.children).Remove(go.transform);
                // Each object here is only flagged as destroyed, with its components. Unity would
                // also call OnDisable and OnDestroy on the behaviours that had been activated, so
                // cleanup written in those methods never runs in the stub.
                foreach (GameObject dead in Walk(go.transform, false))
                {
                    dead.destroyed = true;
                    dead.components.ForEach(c => c.destroyed = true);
                }
            }
            toDestroy.Clear();
        }

        /// <summary>Quits the scene, as closing the program would, and destroys every object, for a fresh one.</summary>
        public static void Reset()
        {
            commands.Clear();
            Behaviours().ForEach(b => Call(b, "OnApplicationQuit"));
            toDestroy.AddRange(roots.Select(t => t.gameObject));
            Flush();
            (quit, inputEnded, waitUntil) = (false, false, 0);
        }

        /// <summary>Queues console commands, as if typed.</summary>
        public static void Enter(params string[] lines) => Array.ForEach(lines, commands.Enqueue);

        static void Apply(string command)
        {
            string[] words = command.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "click":
                    int space = rest.LastIndexOf(' ');
                    int n = 0;
                    if (space > 0 && int.TryParse(rest.Substring(space + 1), out n))
                        rest = rest.Substring(0, space);
                    List<GameObject> matches = FindAll(rest);
                    Input.mouseDown = true;
                    EventSystem.hit = n < matches.Count ? matches[n] : null;
                    if (EventSystem.hit is null)
                        Console.WriteLine($"click: nothing matches {command.Substring(6)}");
                    break;
                case "key":
                    if (Enum.TryParse(rest, out KeyCode key))
                        Input.keyDown = key;
                    else
                        Console.WriteLine($"key: unknown key {rest}");
                    break;
                case "type":
                    TMP_InputField field = Walk(null, true).Select(g => g.GetComponent<TMP_InputField>()).FirstOrDefault(f => f is not null);
                    if (field is not null)
                        field.text = command.Length > 5 ? command.Substring(5) : "";
                    break;
                case "wait":
                    waitUntil = Time.time + float.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "show":
                    showPath = rest;
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine($"unknown command: {command}");
                    break;
            }
        }

        static void Show()
        {
            StringBuilder text = new StringBuilder();
            IEnumerable<GameObject> tops = showPath == "" ? roots.Select(t => t.gameObject) : FindAll(showPath).Take(1);
            foreach (GameObject top in tops)
            {
                foreach (GameObject go in Walk(top.transform, true))
                {
                    int depth = 0;
                    for (Transform t = go.transform; !ReferenceEquals(t, top.transform) && t is not null; t = t.parentTransform)
                        depth++;
                    text.Append(' ', depth * 2).Append(go.name).Append(Describe(go)).AppendLine();
                }
            }
            Console.Write(text.AppendLine().ToString());
            showPath = null;
        }

        static string Describe(GameObject go)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            Vector3 p = go.transform.position;
            string s = string.Format(inv, " pos=({0:0.00},{1:0.00},{2:0.00})", p.x, p.y, p.z);
            Quaternion q = go.transform.rotation;
            if (MathF.Abs(q.w) < 0.99999f)
            {
                Vector3 f = q * Vector3.forward;
                s += $" yaw={((int)MathF.Round(MathF.Atan2(f.x, f.z) * 180f / MathF.PI) + 360) % 360}";
            }
            foreach (Component c in go.components)
            {
                if (c is RectTransform r)
                    s += string.Format(inv, " anchored=({0:0.##},{1:0.##})", r.anchoredPosition.x, r.anchoredPosition.y);
                if (c is TMP_Text txt)
                    s += $" text=\"{txt.text}\"";
                if (c is TMP_InputField input)
                    s += $" text=\"{input.text}\"";
                if (c is UI.Image img)
                    s += $" sprite={(img.sprite is null ? "None" : img.sprite.name)}";
                if (c is Renderer ren)
                {
                    foreach (Material m in ren.materials)
                        s += $" color=#{(int)MathF.Round(m.color.r * 255):X2}{(int)MathF.Round(m.color.g * 255):X2}{(int)MathF.Round(m.color.b * 255):X2}";
                }
            }
            return s;
        }

        /// <summary>The objects under start (null: the whole scene) in hierarchy order; activeOnly skips inactive ones and their children.</summary>
        internal static IEnumerable<GameObject> Walk(Transform start, bool activeOnly)
        {
            if (start is null)
                return roots.ToList().SelectMany(t => Walk(t, activeOnly));
            if (activeOnly && !start.gameObject.activeSelf)
                return Enumerable.Empty<GameObject>();
            return new[] { start.gameObject }.Concat(start.children.ToList().SelectMany(t => Walk(t, activeOnly)));
        }

        internal static List<GameObject> FindAll(string path)
        {
            string[] names = path.Trim('/').Split('/');
            return Walk(null, true).Where(go =>
            {
                Transform t = go.transform;
                for (int i = names.Length - 1; i >= 0; i--, t = t.parentTransform)
                {
                    if (t is null || t.gameObject.name != names[i])
                        return false;
                }
                return true;
            }).ToList();
        }

        static List<MonoBehaviour> Behaviours() => Walk(null, true).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour b)
                return;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.enabled)
                Call(b, "OnEnable");
        }

        internal static void WakeTree(GameObject go)
        {
            foreach (GameObject g in Walk(go.transform, true).ToList())
                g.components.ToList().ForEach(Wake);
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>An exception thrown by the callback is printed and the frame goes on.</summary>
        internal static void Call(MonoBehaviour b, string name)
        {
            if (!methods.TryGetValue((b.GetType(), name), out MethodInfo m))
                methods[(b.GetType(), name)] = m = b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                m?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }

        /// <summary>Instantiate: copies the hierarchy, its serialized fields, and points references into it at the copies.</summary>
        internal static GameObject Copy(GameObject original)
        {
            Dictionary<object, object> map = new Dictionary<object, object>();
            GameObject Clone(GameObject src, Transform parent)
            {
                GameObject go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                go.activeSelf = src.activeSelf;
                Transform t = go.transform;
                if (parent is not null)
                {
                    roots.Remove(t);
                    t.parentTransform = parent;
                    parent.children.Add(t);
                }
                (t.localPosition, t.localRotation, t.localScale) = (src.transform.localPosition, src.transform.localRotation, src.transform.localScale);
                if (t is RectTransform rt)
                    rt.sizeDelta = ((RectTransform)src.transform).sizeDelta;
                map[src] = go;
                map[src.transform] = t;
                foreach (Component c in src.components.Skip(1))
                    map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType()));
                foreach (Transform child in src.transform.children)
                    Clone(child.gameObject, t);
                return go;
            }
            GameObject root = Clone(original, null);
            foreach (KeyValuePair<object, object> pair in map.ToList())
            {
                if (pair.Key is Component && pair.Key is not Transform)
                    CopyFields(pair.Key, pair.Value, map);
            }
            root.name += "(Clone)";
            if (root.activeInHierarchy)
                WakeTree(root);
            return root;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null; t = t.BaseType)
            {
                // Only public instance fields are copied. Unity also copies private fields marked
                // [SerializeField] on Instantiate. Such a field on a copy made here keeps the
                // value its constructor or initializer gave it.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value is Object o)
                return map.TryGetValue(o, out object copy) ? copy : o;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (value != null && !value.GetType().IsValueType && value.GetType().IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = Activator.CreateInstance(value.GetType());
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        /// <summary>Runs await continuations on the main thread, once a frame.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            public void RunPosted()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out (SendOrPostCallback d, object state) p); n--)
                {
                    try
                    {
                        p.d(p.state);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only two keys exist. A key command naming any other Unity key, such as Space, is reported as
    /// unknown, while Unity's KeyCode covers the whole keyboard, mouse and joystick buttons.
    /// </summary>
    public enum KeyCode
    {
        None,
        Escape,
    }

    /// <summary>The console's input device: a click or a key lasts one frame.</summary>
    public static class Input
    {
        internal static KeyCode? keyDown;
        internal static bool mouseDown;
        /// <summary>
        /// Always the origin, unlike Unity, which gives the pointer's screen position in pixels.
        /// Here a click picks its target by path through EventSystem.hit, not by position.
        /// </summary>
        public static Vector3 mousePosition => Vector3.zero;
        public static bool GetKeyDown(KeyCode key) => keyDown == key;
        /// <summary>
        /// Only button 0 can ever be down here. Unity also reports 1 and 2 for the right and middle
        /// buttons.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
    }
}
