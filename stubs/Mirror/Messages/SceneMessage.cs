// Stands in for Mirror's SceneMessage: the server tells a client to load or unload a scene.
namespace Mirror
{
    public struct SceneMessage : NetworkMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
        public bool customHandling;
    }

    public enum SceneOperation : byte { Normal, LoadAdditive, UnloadAdditive }
}
