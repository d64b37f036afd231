// Stand-in for UnityEngine.SceneManagement.Scene: a handle to a loaded scene.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        SceneRecord Record => SceneManager.Record(m_Handle);

        public int handle => m_Handle;

        public string name => Record?.name;

        public int buildIndex => Record?.buildIndex ?? -1;

        public bool isLoaded => Record != null && Record.isLoaded;

        public bool IsValid() => Record != null && Record.valid;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            SceneRecord rec = Record;
            // An unknown handle gives an empty list here, and an unloaded scene still lists its
            // objects; Unity throws when the scene is not loaded.
            if (rec == null) return;
            foreach (GameObject go in Scripts.AllGameObjects())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && go.m_Scene == rec) rootGameObjects.Add(go);
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;

        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;

        public override int GetHashCode() => m_Handle;
    }
}
