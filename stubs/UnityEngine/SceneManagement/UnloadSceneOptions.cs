// Stand-in for UnityEngine.SceneManagement.UnloadSceneOptions.
namespace UnityEngine.SceneManagement
{
    public enum UnloadSceneOptions
    {
        None,
        UnloadAllEmbeddedSceneObjects
    }
}
