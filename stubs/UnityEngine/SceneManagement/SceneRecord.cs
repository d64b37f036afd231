// Part of the stand-ins (not an outside API): what the engine knows of one scene; Scene is a handle to it.
namespace UnityEngine.SceneManagement
{
    internal sealed class SceneRecord
    {
        public int handle;
        public string name;
        public int buildIndex = -1;
        public bool isLoaded;
        public bool valid = true;
    }
}
