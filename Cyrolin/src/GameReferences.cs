// Runtime-accessible global references loaded from a ScriptableObject asset.

using UnityEngine;

[CreateAssetMenu(fileName = "GameReferences", menuName = "Game/GameReferences")]
public class GameReferences : ScriptableObject
{
    public ObjectHelper ObjectHelper;
    public SpriteManager SpriteManager;

    private static GameReferences instance;
    /// <summary>
    /// Loads the asset named "GameReferences" from a Resources folder on first access and caches
    /// it; if no asset is found, this returns null and retries on the next access.
    /// </summary>
    public static GameReferences Instance
    {
        get
        {
            if (instance == null)
            {
                instance = Resources.Load<GameReferences>("GameReferences");
            }
            return instance;
        }
    }
}
