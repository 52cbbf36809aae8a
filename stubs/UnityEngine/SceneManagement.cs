// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement), written for this
// project. Scenes have no files here: each is a builder the example registers by name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public string name;
        public int buildIndex;
    }

    public class SceneManager
    {
        static readonly List<(string name, Action build)> scenes = new();
        static readonly List<(AsyncOperation op, string name)> loading = new();
        internal static string pending;
        static AsyncOperation pendingOperation;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene ActiveScene { get; private set; }

        /// <summary>Registers a scene by name with the code that builds its objects.</summary>
        public static void Register(string name, Action build) => scenes.Add((name, build));

        public static void LoadScene(string name)
        {
            // An unknown name throws here, whereas Unity logs this message as an error and loads
            // nothing.
            if (scenes.All(s => s.name != name)) throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
            pending = name;
        }

        /// <summary>Loads over a few frames; progress stops at 0.9 until allowSceneActivation.</summary>
        public static AsyncOperation LoadSceneAsync(string name)
        {
            if (scenes.All(s => s.name != name)) throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
            var op = new AsyncOperation { allowSceneActivation = true };
            if (loading.Count == 0) Engine.PreUpdate += Progress;
            loading.Add((op, name));
            return op;
        }

        static void Progress()
        {
            foreach (var (o, name) in loading.ToArray())
            {
                // Progress rises by 0.3 each frame whatever the scene, so it reaches 0.9 on the
                // third frame; in Unity it follows the real loading.
                o.progressValue = Math.Min(0.9f, o.progressValue + 0.3f);
                if (o.progressValue < 0.9f || !o.allowSceneActivation || pending != null) continue;
                loading.Remove((o, name));
                pending = name;
                pendingOperation = o;
            }
            if (loading.Count == 0) Engine.PreUpdate -= Progress;
        }

        internal static void LoadNow()
        {
            var name = pending;
            var index = scenes.FindIndex(s => s.name == name);
            Engine.UnloadScene();
            var before = new HashSet<GameObject>(Engine.Objects);
            Engine.Building = true;
            try { scenes[index].build(); }
            finally { Engine.Building = false; }
            pending = null;
            if (pendingOperation != null) { pendingOperation.progressValue = 1f; pendingOperation.done = true; pendingOperation = null; }
            ActiveScene = new Scene { name = name, buildIndex = index };
            var survivors = before.ToArray();
            Engine.WakeScene(Engine.Objects.Where(o => !before.Contains(o)));
            // The mode passed is always Single, as no additive load exists here.
            Engine.Guard(() => sceneLoaded?.Invoke(ActiveScene, LoadSceneMode.Single));
            foreach (var go in survivors.Where(o => o.activeInHierarchy)) Engine.Send(go, "OnLevelWasLoaded", index);
        }
    }
}
