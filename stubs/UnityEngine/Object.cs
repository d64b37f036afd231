// Stand-in for UnityEngine.Object: base of everything the engine owns; destroyed objects compare equal to null.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;

        internal bool m_Destroyed;
        int m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
        string m_Name = "";

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        // Destroyed at the end of the frame (or after t seconds).
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Scheduler.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            // allowDestroyingAssets is ignored here, so any object is destroyed at once, whereas
            // Unity refuses to destroy an asset unless this argument is true.
            Scripts.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadRecord();
        }

        // Called when the object is really destroyed; GameObject and Component add their own work.
        internal virtual void OnDestroyedByEngine() => m_Destroyed = true;

        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
            copy.m_Name = m_Name + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Cloner.Clone(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Cloner.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => FindFirst<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindFirst<T>(includeInactive);

        public static Object FindObjectOfType(Type type) => Find(type, false).Find(_ => true);

        public static Object FindObjectOfType(Type type, bool includeInactive) => Find(type, includeInactive).Find(_ => true);

        public static T FindFirstObjectByType<T>() where T : Object => FindFirst<T>(false);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static T FindAnyObjectByType<T>() where T : Object => FindFirst<T>(false);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive);

        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Find(type, includeInactive).ToArray();

        /// <summary>
        /// sortMode is ignored by every FindObjectsByType overload here, so results always come
        /// back in Find's order (scene objects in creation order, then assets), whereas Unity sorts
        /// by instance ID when FindObjectsSortMode.InstanceID is asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Find(type, false).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Find(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();

        static T FindFirst<T>(bool includeInactive) where T : Object => (T)Find(typeof(T), includeInactive).Find(_ => true);

        static T[] FindAll<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).ConvertAll(o => (T)o).ToArray();

        // Scene objects (components and GameObjects) of a type, in creation order; assets made by code too.
        internal static List<Object> Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in Scripts.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { found.Add(go); continue; }
                foreach (Component c in go.m_Components)
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed) found.Add(c);
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                foreach (Object asset in Scripts.LiveAssets())
                    if (type.IsInstanceOfType(asset)) found.Add(asset);
            return found;
        }
    }
}
