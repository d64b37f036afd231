// Part of the stand-ins (not an outside API): the engine's registry of GameObjects and scripts, and the
// lifecycle rules (Awake/OnEnable on activation, OnDisable/OnDestroy, Start before the first Update).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    internal static class Scripts
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Scripts = new List<MonoBehaviour>();
        static readonly List<Object> s_Assets = new List<Object>();
        static readonly List<MonoBehaviour> s_Deferred = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Sorted = Array.Empty<MonoBehaviour>();
        static bool s_Dirty, s_Compact;
        static long s_Seq;
        static int s_Deferring;

        internal static void Register(GameObject go) => s_GameObjects.Add(go);

        internal static void RegisterAsset(Object asset) => s_Assets.Add(asset);

        internal static GameObject[] AllGameObjects()
        {
            if (s_Compact)
            {
                s_GameObjects.RemoveAll(g => g.m_Destroyed);
                s_Compact = false;
            }
            return s_GameObjects.ToArray();
        }

        internal static Object[] LiveAssets()
        {
            s_Assets.RemoveAll(a => a.m_Destroyed);
            return s_Assets.ToArray();
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.m_Destroyed) return null;
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(go.m_Transform)) ReplaceTransform(go, type);
                return go.m_Transform;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogError("Can't add component '" + type.Name + "' to " + go.name + " because such a component is already added.");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && go.GetComponent(t) == null) AddComponent(go, t);
            Component c = Attach(go, type);
            if (c is MonoBehaviour mb && go.activeInHierarchy) Wake(mb);
            return c;
        }

        // Creates and attaches a component without sending it any message.
        internal static Component Attach(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.m_Seq = ++s_Seq;
                s_Scripts.Add(mb);
                s_Dirty = true;
            }
            return c;
        }

        static void ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = go;
            t.CopyFrom(old);
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = t;
                t.m_Children.Add(child);
            }
            go.m_Components[go.m_Components.IndexOf(old)] = t;
            go.m_Transform = t;
            old.m_Destroyed = true;
        }

        // Awake (once) then OnEnable; while a scene is being built, both wait until it is complete.
        internal static void Wake(MonoBehaviour mb)
        {
            if (s_Deferring > 0)
            {
                s_Deferred.Add(mb);
                return;
            }
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Messages.Call(mb, "Awake");
            }
            if (mb.enabled && !mb.m_EnabledState && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_EnabledState = true;
                Messages.Call(mb, "OnEnable");
            }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_EnabledState) return;
            mb.m_EnabledState = false;
            Messages.Call(mb, "OnDisable");
        }

        internal static void BeginDeferred() => s_Deferring++;

        internal static void EndDeferred()
        {
            if (--s_Deferring > 0) return;
            MonoBehaviour[] list = s_Deferred.OrderBy(mb => Messages.Order(mb.GetType())).ToArray();
            s_Deferred.Clear();
            foreach (MonoBehaviour mb in list)
                if (!mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) Wake(mb);
        }

        // The object's activeInHierarchy flipped: tell its scripts and those of its active children.
        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.m_Destroyed || go.activeInHierarchy != active) continue;
                if (active) Wake(mb);
                else
                {
                    Disable(mb);
                    Scheduler.StopCoroutines(mb, _ => true);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) ActiveChanged(child.m_GameObject, active);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.m_Awoken || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.m_EnabledState)
            {
                mb.m_EnabledState = true;
                Messages.Call(mb, "OnEnable");
            }
            else if (!mb.enabled) Disable(mb);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyTree(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead (" + t.name + ").");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) Disable(mb);
                    Ending(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    Messages.Call(so, "OnDisable");
                    Messages.Call(so, "OnDestroy");
                    so.OnDestroyedByEngine();
                    break;
                default:
                    obj.OnDestroyedByEngine();
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            DisableTree(go);
            EndTree(go);
            Transform t = go.m_Transform;
            t.m_Parent?.m_Children.Remove(t);
            t.m_Parent = null;
            s_Compact = true;
        }

        static void DisableTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb) Disable(mb);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) DisableTree(child.m_GameObject);
        }

        static void EndTree(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray()) Ending(c);
            go.OnDestroyedByEngine();
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) EndTree(child.m_GameObject);
        }

        static void Ending(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Scheduler.StopCoroutines(mb, _ => true);
                Scheduler.CancelInvoke(mb, null);
                if (mb.m_Awoken) Messages.Call(mb, "OnDestroy");
                s_Dirty = true;
            }
            c.OnDestroyedByEngine();
        }

        // Live scripts in execution order (DefaultExecutionOrder, then creation); kept until scripts come or go.
        internal static MonoBehaviour[] Sorted()
        {
            if (s_Dirty)
            {
                s_Scripts.RemoveAll(mb => mb.m_Destroyed);
                s_Scripts.Sort((a, b) =>
                {
                    int c = Messages.Order(a.GetType()).CompareTo(Messages.Order(b.GetType()));
                    return c != 0 ? c : a.m_Seq.CompareTo(b.m_Seq);
                });
                s_Sorted = s_Scripts.ToArray();
                s_Dirty = false;
            }
            return s_Sorted;
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in Sorted())
            {
                if (mb.m_Destroyed || !mb.m_EnabledState || mb.m_Started) continue;
                mb.m_Started = true;
                Messages.Call(mb, "Start");
            }
        }

        // Update, LateUpdate or FixedUpdate to every started, enabled script that declares it.
        internal static void Run(string message)
        {
            foreach (MonoBehaviour mb in Sorted())
                if (!mb.m_Destroyed && mb.m_Started && mb.m_EnabledState) Messages.Call(mb, message);
        }

        // OnApplicationPause/Focus(bool) or OnApplicationQuit to every awake script of an active object.
        internal static void Broadcast(string message, bool? arg)
        {
            foreach (MonoBehaviour mb in Sorted())
            {
                if (mb.m_Destroyed || !mb.m_Awoken || !mb.m_GameObject.activeInHierarchy) continue;
                if (arg.HasValue) Messages.Call(mb, message, arg.Value);
                else Messages.Call(mb, message);
            }
        }

        internal static void DestroyAll()
        {
            foreach (GameObject go in AllGameObjects())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyNow(go);
        }
    }
}
