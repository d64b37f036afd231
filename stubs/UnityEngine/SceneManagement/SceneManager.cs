// Stand-in for UnityEngine.SceneManagement.SceneManager: loads scenes by running the builder the start
// registered for the name (a scene with no builder loads empty), on the next frame.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly Dictionary<int, SceneRecord> s_Records = new Dictionary<int, SceneRecord>();
        static readonly List<SceneRecord> s_Loaded = new List<SceneRecord>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        static SceneRecord s_Active, s_Building, s_DontDestroy;
        static int s_NextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => s_Loaded.Count;

        internal static SceneRecord Record(int handle) => s_Records.TryGetValue(handle, out SceneRecord r) ? r : null;

        static SceneRecord NewRecord(string name)
        {
            var rec = new SceneRecord { handle = ++s_NextHandle, name = name, buildIndex = Engine.SceneNames.IndexOf(name) };
            s_Records[rec.handle] = rec;
            return rec;
        }

        // Where new GameObjects go: the scene being built, else the active one.
        internal static SceneRecord ActiveRecord()
        {
            if (s_Building != null) return s_Building;
            if (s_Active == null)
            {
                s_Active = NewRecord("");
                s_Active.isLoaded = true;
                s_Loaded.Add(s_Active);
            }
            return s_Active;
        }

        internal static SceneRecord DontDestroyOnLoadRecord()
        {
            if (s_DontDestroy == null)
            {
                s_DontDestroy = NewRecord("DontDestroyOnLoad");
                s_DontDestroy.isLoaded = true;
            }
            return s_DontDestroy;
        }

        public static Scene GetActiveScene() => new Scene(ActiveRecord().handle);

        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index].handle);

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneRecord r in s_Loaded)
                if (r.name == name) return new Scene(r.handle);
            return default;
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneRecord r in s_Loaded)
                if (r.buildIndex == buildIndex) return new Scene(r.handle);
            return default;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneRecord rec = Record(scene.handle);
            if (go == null || rec == null || go.m_Transform.m_Parent != null) return;
            go.m_Scene = rec;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex), LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            LoadSceneAsync(sceneName, parameters.loadSceneMode);
            // Gives an invalid Scene here, while Unity returns a handle to the scene being loaded.
            return default;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
            => LoadSceneAsync(NameOf(sceneBuildIndex), mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters)
            => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add((sceneName, mode, op));
            return op;
        }

        /// <summary>
        /// An index outside the build list becomes a name with no builder, so an empty scene loads,
        /// where Unity logs an error and loads nothing.
        /// </summary>
        static string NameOf(int buildIndex) =>
            buildIndex >= 0 && buildIndex < Engine.SceneNames.Count ? Engine.SceneNames[buildIndex] : "Scene" + buildIndex;

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));

        /// <summary>
        /// The options are ignored here, while Unity's UnloadAllEmbeddedSceneObjects also unloads
        /// the scene's embedded objects.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName, UnloadSceneOptions options) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneRecord rec = Record(scene.handle);
            if (rec == null || !s_Loaded.Contains(rec)) return null;
            if (s_Loaded.Count <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + rec.name + " is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            Scheduler.AddPoll(() =>
            {
                Unload(rec);
                op.SetDone();
                return true;
            });
            return op;
        }

        static void Unload(SceneRecord rec)
        {
            if (!s_Loaded.Contains(rec)) return;
            foreach (GameObject go in new Scene(rec.handle).GetRootGameObjects()) Scripts.DestroyNow(go);
            s_Loaded.Remove(rec);
            rec.isLoaded = false;
            if (s_Active == rec) s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : null;
            Raise(() => sceneUnloaded?.Invoke(new Scene(rec.handle)));
            rec.valid = false;
        }

        // Loads that were asked for: run at the start of a frame.
        internal static void ProcessPending()
        {
            foreach (var p in s_Pending.ToArray())
            {
                if (!p.op.allowSceneActivation)
                {
                    p.op.progress = 0.9f;
                    continue;
                }
                s_Pending.Remove(p);
                Load(p.name, p.mode, null);
                p.op.SetDone();
            }
        }

        // Builds the scene: its objects are created first, then they wake (Awake, OnEnable), then sceneLoaded.
        internal static void Load(string name, LoadSceneMode mode, Action beforeWake)
        {
            SceneRecord old = ActiveRecord();
            if (mode == LoadSceneMode.Single)
                foreach (SceneRecord r in s_Loaded.ToArray()) Unload(r);
            SceneRecord rec = NewRecord(name);
            s_Loaded.Add(rec);
            if (mode == LoadSceneMode.Single) s_Active = rec;
            Scripts.BeginDeferred();
            s_Building = rec;
            try
            {
                if (Engine.TryGetBuilder(name, out Action build)) build?.Invoke();
                beforeWake?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_Building = null;
                rec.isLoaded = true;
                Scripts.EndDeferred();
            }
            if (mode == LoadSceneMode.Single && old != rec)
                Raise(() => activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(rec.handle)));
            Raise(() => sceneLoaded?.Invoke(new Scene(rec.handle), mode));
        }

        static void Raise(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
