/*
 * Register installs the network handler and a one-time sceneLoaded subscription. Receive stores
 * the open state, plays the door sound only when the gate changes to open, and reapplies the state
 * to every loaded scene. Apply fades each tilemap named LAYER and turns its wall collider on or
 * off to match. The wall is created on first use in Wall, and its size comes from WallRect.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

// Receives VolcanoGateMessage and fades the gate layer in every loaded scene;
// scenes loaded later adopt the current state instantly.
public static class VolcanoGateView
{
        const string LAYER = "gate fx";
        const string WALL = "gate wall";

        static bool open;
        static bool subscribed;

        public static void Register()
        {
                // The handler is registered again on each call, but the subscribed flag ensures
                // the sceneLoaded callback is added only once.
                NetworkClient.RegisterHandler<VolcanoGateMessage>(Receive, true);
                if (subscribed) return;
                SceneManager.sceneLoaded += (scene, mode) => Apply(scene, true);
                subscribed = true;
        }

        static void Receive(VolcanoGateMessage message)
        {
                // When the message repeats the current state, scenes snap to it instantly instead
                // of fading again.
                bool changed = message.open != open;
                open = message.open;
                if (changed && open) GameAudio.Play("action_door_open");
                for (int i = 0; i < SceneManager.sceneCount; i++)
                        Apply(SceneManager.GetSceneAt(i), !changed);
        }

        // The gate layer, wherever it sits in the hierarchy; the layer gets its
        // fade and its wall collider lazily, so scenes without the layer pay
        // nothing.
        static void Apply(Scene scene, bool instant)
        {
                if (!scene.isLoaded) return;
                foreach (GameObject root in scene.GetRootGameObjects())
                        foreach (Tilemap tilemap in root.GetComponentsInChildren<Tilemap>(true))
                        {
                                if (tilemap.name != LAYER) continue;
                                var fade = tilemap.GetComponent<VolcanoGateFade>();
                                if (fade == null)
                                        fade = tilemap.gameObject.AddComponent<VolcanoGateFade>();
                                fade.Show(open, instant);
                                var wall = Wall(tilemap);
                                // The wall blocks passage only while the gate is closed.
                                wall.enabled = !open;
                                // The fog-of-war static cache is cleared for each matching
                                // tilemap, since the wall and the layer changed.
                                FOW.FogOfWarWorld.InvalidateStaticCache();
                        }
        }

        static BoxCollider2D Wall(Tilemap tilemap)
        {
                var existing = tilemap.transform.Find(WALL);
                // An existing wall is found by name among the tilemap's direct children and
                // reused.
                if (existing != null) return existing.GetComponent<BoxCollider2D>();
                // Shrinks the bounds to the painted tiles, so the collider fits the door.
                tilemap.CompressBounds();
                var wall = new GameObject(WALL) { layer = LayerMask.NameToLayer("Coliders") };
                wall.transform.SetParent(tilemap.transform, false);
                var collider = wall.AddComponent<BoxCollider2D>();
                // With bounds from (0,0) to (4,3) and a row height of 1, the rect spans y from 1
                // to 3, giving an offset of (2,2) and a size of (4,2).
                var rect = WallRect(tilemap.localBounds, tilemap.layoutGrid.cellSize.y);
                collider.offset = rect.center;
                collider.size = rect.size;
                return collider;
        }

        // The wall covers the door's bounds above its bottom row.
        public static Rect WallRect(Bounds door, float rowHeight) =>
                Rect.MinMaxRect(door.min.x, door.min.y + rowHeight, door.max.x, door.max.y);
}
