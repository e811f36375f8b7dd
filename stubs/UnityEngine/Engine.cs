// Stand-in for the Unity engine (the host, which no registry serves): game objects, components,
// transforms, behaviours with their messages and coroutines, and scene loading. Only what the
// game's code and the host's part call.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    /// <summary>
    /// Base of everything in a scene.
    /// </summary>
    public class Object {
        /// <summary>
        /// Clones the object's tree with copies of its components, as the parent's last child.
        /// </summary>
        public static GameObject Instantiate (GameObject original, Transform parent) {
            GameObject clone = new GameObject (original.name);
            clone.activeSelf = original.activeSelf;
            foreach (Component component in original.components) {
                if (!(component is Transform)) {
                    clone.Attach ((Component)component.MemberwiseClone ());
                }
            }
            foreach (Transform child in original.transform) {
                Instantiate (child.gameObject, clone.transform);
            }
            clone.transform.SetParent (parent);
            return clone;
        }
    }

    /// <summary>
    /// A named object of the scene with its transform and components.
    /// </summary>
    public class GameObject : Object {
        internal static readonly List<GameObject> live = new List<GameObject> ();
        internal readonly List<Component> components = new List<Component> ();
        public string name;
        public bool activeSelf = true;
        public readonly Transform transform = new Transform ();

        public GameObject (string name) {
            this.name = name;
            Attach (transform);
            live.Add (this);
        }

        /// <summary>
        /// Runs Awake, then OnEnable; while a scene loads, once all its objects stand.
        /// </summary>
        public T AddComponent<T> () where T : Component, new () {
            T component = new T ();
            Attach (component);
            return component;
        }

        internal void Attach (Component component) {
            component.gameObject = this;
            components.Add (component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null && SceneManager.loading != null) {
                SceneManager.loading.Add (behaviour);
            } else if (behaviour != null) {
                MonoBehaviour.Message (behaviour, "Awake");
                MonoBehaviour.Message (behaviour, "OnEnable");
            }
        }

        public T GetComponent<T> () where T : class {
            foreach (Component component in components) {
                if (component is T) {
                    return component as T;
                }
            }
            return null;
        }

        public void SetActive (bool value) {
            activeSelf = value;
        }

        public static GameObject Find (string name) {
            return live.Find (gameObject => gameObject.activeSelf && gameObject.name == name);
        }

        /// <summary>
        /// Calls the method of that name, if any, on each behaviour of the object.
        /// </summary>
        public void SendMessage (string methodName, params object[] args) {
            foreach (Component component in components.ToArray ()) {
                if (component is MonoBehaviour) {
                    MonoBehaviour.Message ((MonoBehaviour)component, methodName, args);
                }
            }
        }
    }

    /// <summary>
    /// A part of a game object.
    /// </summary>
    public class Component : Object {
        public GameObject gameObject { get; internal set; }

        public Transform transform {
            get { return gameObject.transform; }
        }

        public T GetComponent<T> () where T : class {
            return gameObject.GetComponent<T> ();
        }
    }

    /// <summary>
    /// The object's place in the hierarchy: its parent, its children in order, and its scale.
    /// </summary>
    public class Transform : Component, IEnumerable {
        readonly List<Transform> children = new List<Transform> ();
        public Vector3 localScale = new Vector3 (1, 1, 1);

        public Transform parent { get; private set; }

        public void SetParent (Transform newParent) {
            if (parent != null) {
                parent.children.Remove (this);
            }
            parent = newParent;
            if (parent != null) {
                parent.children.Add (this);
            }
        }

        public void SetAsLastSibling () {
            SetParent (parent);
        }

        /// <summary>
        /// Finds a descendant by a path of child names such as "A/B".
        /// </summary>
        public Transform Find (string path) {
            Transform found = this;
            foreach (string name in path.Split ('/')) {
                found = found.children.Find (child => child.gameObject.name == name);
                if (found == null) {
                    return null;
                }
            }
            return found;
        }

        public IEnumerator GetEnumerator () {
            return children.GetEnumerator ();
        }
    }

    /// <summary>
    /// A component that can be switched off.
    /// </summary>
    public class Behaviour : Component {
        public bool enabled = true;
    }

    /// <summary>
    /// A scripted component: the engine calls its messages (Awake, OnEnable, Start, OnDisable, ...)
    /// and runs its coroutines, a frame at a time.
    /// </summary>
    public class MonoBehaviour : Behaviour {
        static readonly List<Coroutine> running = new List<Coroutine> ();

        public Coroutine StartCoroutine (IEnumerator routine) {
            Coroutine coroutine = new Coroutine (routine);
            running.Add (coroutine);
            coroutine.Run ();
            return coroutine;
        }

        /// <summary>
        /// Plays one frame: time moves on by Time.deltaTime and each waiting coroutine goes on.
        /// Returns whether any coroutine still runs.
        /// </summary>
        public static bool PlayFrame () {
            Time.time += Time.deltaTime;
            foreach (Coroutine coroutine in running.ToArray ()) {
                coroutine.Run ();
            }
            running.RemoveAll (coroutine => coroutine.done);
            return running.Count > 0;
        }

        internal static void StopAll () {
            foreach (Coroutine coroutine in running) {
                coroutine.Stop ();
            }
            running.Clear ();
        }

        internal static void Message (MonoBehaviour behaviour, string methodName, params object[] args) {
            MethodInfo method = behaviour.GetType ().GetMethod (methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null && method.GetParameters ().Length == args.Length) {
                method.Invoke (behaviour, args);
            }
        }
    }

    /// <summary>
    /// A running routine. Nested routines run inside it; it waits on null (one frame),
    /// WaitForSeconds and other coroutines.
    /// </summary>
    public class Coroutine {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator> ();
        float resumeAt;
        Coroutine awaited;
        internal bool done;

        internal Coroutine (IEnumerator routine) {
            routines.Push (routine);
        }

        internal void Run () {
            if (Time.time < resumeAt || (awaited != null && !awaited.done)) {
                return;
            }
            while (routines.Count > 0) {
                if (!routines.Peek ().MoveNext ()) {
                    routines.Pop ();
                    continue;
                }
                object current = routines.Peek ().Current;
                awaited = current as Coroutine;
                if (current is IEnumerator) {
                    routines.Push ((IEnumerator)current);
                    continue;
                }
                if (awaited != null && awaited.done) {
                    continue;
                }
                if (current is WaitForSeconds) {
                    resumeAt = Time.time + ((WaitForSeconds)current).seconds;
                }
                return;
            }
            done = true;
        }

        internal void Stop () {
            routines.Clear ();
            done = true;
        }
    }
}

namespace UnityEngine.SceneManagement {
    /// <summary>
    /// A loaded scene.
    /// </summary>
    public struct Scene {
        public string name;
    }

    /// <summary>
    /// Loads a scene: the current objects go (their OnDisable runs), the content that the host
    /// registered under the scene's name is built, its behaviours wake, then each one's Start runs.
    /// </summary>
    public static class SceneManager {
        public static readonly Dictionary<string, System.Action> scenes = new Dictionary<string, System.Action> ();
        internal static List<MonoBehaviour> loading;
        static Scene active;

        public static Scene GetActiveScene () {
            return active;
        }

        public static void LoadScene (string sceneName) {
            foreach (GameObject gameObject in GameObject.live) {
                gameObject.SendMessage ("OnDisable");
            }
            GameObject.live.Clear ();
            MonoBehaviour.StopAll ();
            active.name = sceneName;
            loading = new List<MonoBehaviour> ();
            scenes[sceneName] ();
            List<MonoBehaviour> loaded = loading;
            loading = null;
            foreach (MonoBehaviour behaviour in loaded) {
                MonoBehaviour.Message (behaviour, "Awake");
                MonoBehaviour.Message (behaviour, "OnEnable");
            }
            foreach (MonoBehaviour behaviour in loaded) {
                MonoBehaviour.Message (behaviour, "Start");
            }
        }
    }
}
