// Stand-in for UnityEngine.SceneManagement.LoadSceneParameters.
namespace UnityEngine.SceneManagement
{
    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;

        public LoadSceneParameters(LoadSceneMode mode) => loadSceneMode = mode;
    }
}
