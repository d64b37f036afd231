// Part of the stand-ins (not an outside API): what the start program uses to play the engine's part:
// register scene builders, start, run frames, feed keys, choose the data folder, quit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_StepClock, s_ClockAtStep, s_LastRealtime;
        static bool s_Initialized;
        static List<(MethodInfo method, RuntimeInitializeLoadType when)> s_InitMethods;

        internal static readonly List<string> SceneNames = new List<string>();

        /// <summary>Folder of Application.persistentDataPath (PlayerPrefs and the game's saved files).</summary>
        public static string DataFolder { get; set; }

        /// <summary>Application.version (the build's version).</summary>
        public static string Version
        {
            get => Application.version;
            set => Application.version = value;
        }

        // True while a frame runs; input given between frames belongs to the next frame.
        internal static bool InFrame { get; private set; }

        /// <summary>Set once the application has quit (Application.Quit or Engine.Quit).</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Puts a scene in the build (registration order is the build index) with the builder that
        /// creates its objects; a null builder: the scene loads empty.</summary>
        public static void RegisterScene(string name, Action build)
        {
            if (!SceneNames.Contains(name)) SceneNames.Add(name);
            s_Builders[name] = build;
        }

        internal static bool TryGetBuilder(string name, out Action build) => s_Builders.TryGetValue(name, out build);

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods and loads the first scene (null: none).</summary>
        public static void Start(string firstScene)
        {
            if (s_Initialized) return;
            s_Initialized = true;
            MainThread.Enter();
            RunInit(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInit(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInit(RuntimeInitializeLoadType.BeforeSplashScreen);
            if (firstScene != null)
                SceneManager.Load(firstScene, LoadSceneMode.Single, () => RunInit(RuntimeInitializeLoadType.BeforeSceneLoad));
            else
                RunInit(RuntimeInitializeLoadType.BeforeSceneLoad);
            RunInit(RuntimeInitializeLoadType.AfterSceneLoad);
            Scripts.Broadcast("OnApplicationFocus", true);
        }

        /// <summary>One frame, as long as the real time since the previous frame.</summary>
        public static void Step() => Step((float)Math.Max(0.0, s_Clock.Elapsed.TotalSeconds - s_ClockAtStep));

        /// <summary>One frame that advances time by the given seconds.</summary>
        public static void Step(float seconds)
        {
            if (!s_Initialized) Start(null);
            if (QuitRequested) return;
            MainThread.Enter();
            InFrame = true;
            Time.frameCount++;
            s_StepClock += seconds;
            s_ClockAtStep = s_Clock.Elapsed.TotalSeconds;
            float delta = Math.Min(seconds, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_UnscaledTime += seconds;
            Time.s_UnscaledDeltaTime = seconds;
            Time.s_Time += delta;
            Time.s_DeltaTime = delta;

            Input.BeginFrame();
            Scheduler.RunPolls();
            Loop.RaiseEarlyUpdate();
            SceneManager.ProcessPending();
            Scripts.RunStarts();
            int fixedSteps = 0;
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time && fixedSteps++ < 50)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    Scripts.Run("FixedUpdate");
                    Physics2D.Step(Time.fixedDeltaTime);
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }
            if (fixedSteps > 50) Time.s_FixedTime = Time.s_Time;
            Scripts.Run("Update");
            MainThread.Context.Run();
            Scheduler.RunInvokes();
            Scheduler.RunCoroutines(false);
            Scripts.Run("LateUpdate");
            Loop.RaisePostLateUpdate();
            Scheduler.RunCoroutines(true);
            Scheduler.RunDestroys();
            InFrame = false;
        }

        // Stepped time plus the real time spent in the current frame; never goes back.
        internal static double Realtime()
        {
            double now = s_StepClock + (s_Clock.Elapsed.TotalSeconds - s_ClockAtStep);
            if (now > s_LastRealtime) s_LastRealtime = now;
            return s_LastRealtime;
        }

        /// <summary>Presses (true) or releases (false) a key; Input sees it from the next frame.</summary>
        public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);

        /// <summary>Sends OnApplicationPause to the scripts.</summary>
        public static void SetPaused(bool paused) => Scripts.Broadcast("OnApplicationPause", paused);

        /// <summary>Quits as Application.Quit does (wantsToQuit may refuse); returns whether it quit.</summary>
        public static bool Quit()
        {
            if (QuitRequested) return true;
            if (!Application.AskWantsToQuit()) return false;
            QuitRequested = true;
            Scripts.Broadcast("OnApplicationQuit", null);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            Scripts.DestroyAll();
            return true;
        }

        /// <summary>Makes an object (a prefab, a ScriptableObject...) loadable by Resources.Load at this path.</summary>
        public static void AddResource(string path, Object asset) => Resources.Add(path, asset);

        static void RunInit(RuntimeInitializeLoadType when)
        {
            s_InitMethods ??= FindInitMethods();
            foreach (var (method, w) in s_InitMethods)
            {
                if (w != when) continue;
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        static List<(MethodInfo, RuntimeInitializeLoadType)> FindInitMethods()
        {
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (Assembly asm in GameAssemblies())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type t in types)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) found.Add((m, attr.loadType));
                }
            }
            return found;
        }

        static bool IsOutside(string name) =>
            name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
            || name == "netstandard" || name == "mscorlib" || name.StartsWith("xunit", StringComparison.Ordinal)
            || name.StartsWith("Newtonsoft", StringComparison.Ordinal) || name.StartsWith("YamlDotNet", StringComparison.Ordinal);

        // The loaded assemblies and those they reference, outside libraries left out.
        static List<Assembly> GameAssemblies()
        {
            var seen = new Dictionary<string, Assembly>();
            var todo = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (todo.Count > 0)
            {
                Assembly asm = todo.Dequeue();
                string name = asm.GetName().Name;
                if (asm.IsDynamic || IsOutside(name) || seen.ContainsKey(name)) continue;
                seen[name] = asm;
                foreach (AssemblyName r in asm.GetReferencedAssemblies())
                {
                    if (IsOutside(r.Name) || seen.ContainsKey(r.Name)) continue;
                    try
                    {
                        todo.Enqueue(Assembly.Load(r));
                    }
                    catch (Exception)
                    {
                        // not there: nothing of it to run
                    }
                }
            }
            return new List<Assembly>(seen.Values);
        }
    }
}
