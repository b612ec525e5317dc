// Stand-in for the Unity engine: application paths and quitting, logging, resources and scenes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Application
    {
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Brickwork_Data");
        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".config", "unity3d", "Brickwork", "Brickwork");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        /// <summary>
        /// Always true here; Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => EngineLoop.Quit(exitCode);
    }

    public static class Debug
    {
        /// <summary>
        /// Always false here; Unity reports true in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static void Log(object message) => Console.WriteLine(message ?? "Null");
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + (message ?? "Null"));
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        /// <summary>
        /// Looks only for loose files with these five extensions in a Resources folder beside the
        /// program, whereas Unity loads assets packed into the build; like Unity, it returns null
        /// when nothing matches.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string root = Path.Combine(AppContext.BaseDirectory, "Resources");
            foreach (string ext in new[] { ".json", ".txt", ".png", ".shader", ".mat" })
            {
                string file = Path.Combine(root, path + ext);
                if (!File.Exists(file)) continue;
                if (!loaded.TryGetValue(file, out Object o))
                {
                    string name = Path.GetFileName(path);
                    if (ext == ".png") o = Texture2D.FromPng(File.ReadAllBytes(file));
                    else if (ext == ".shader") o = Shader.Find(name);
                    else if (ext == ".mat") o = new Material(Shader.Find(name));
                    else o = new TextAsset(File.ReadAllText(file));
                    o.name = name;
                    loaded[file] = o;
                }
                if (o is T t) return t;
            }
            return null;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(int index) { buildIndex = index; }
        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(EngineLoop.activeScene);
        public static void LoadScene(int sceneBuildIndex) => EngineLoop.pendingScene = sceneBuildIndex;

        internal static void RaiseLoaded()
        {
            if (sceneLoaded == null) return;
            foreach (Events.UnityAction<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
            {
                try { handler(GetActiveScene(), LoadSceneMode.Single); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
