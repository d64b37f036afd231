// Stand-in for the tilemap package's UnityEngine.Tilemaps.TilemapRenderer: draws its tilemap (nothing is drawn here).
namespace UnityEngine.Tilemaps
{
    public class TilemapRenderer : Renderer
    {
    }
}
