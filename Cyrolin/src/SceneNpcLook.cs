/*
 * On Awake, replaces an NPC's static sprite with an animated child. The child is placed at the
 * sprite's feet, copies its material and sorting, and runs the assigned controller. The original
 * renderer and sibling children named "Sprite (…" are then hidden. Nothing happens without both a
 * controller and a first frame, or when no SpriteRenderer is found on this object or its "Sprite"
 * child.
 */
using UnityEngine;

public sealed class SceneNpcLook : MonoBehaviour
{
    [SerializeField] RuntimeAnimatorController look;
    [SerializeField] Sprite firstFrame;

    void Awake()
    {
        if (this.look == null || firstFrame == null) return;
        var flat = GetComponent<SpriteRenderer>();
        if (flat == null)
        {
            var sprite = transform.Find("Sprite");
            if (sprite != null) flat = sprite.GetComponent<SpriteRenderer>();
        }
        if (flat == null) return;
        // Ground point is the bottom edge of the sprite's bounds at the sprite's own x and z.
        var ground = new Vector3(flat.transform.position.x, flat.bounds.min.y, flat.transform.position.z);
        if (!flat.gameObject.activeInHierarchy || flat.sprite == null) ground = transform.position;
        // The local variable shadows the field, which is why the controller is read through
        // this.look.
        var look = new GameObject(this.look.name) { layer = flat.gameObject.layer };
        look.transform.SetParent(transform, false);
        look.transform.position = ground;
        var scale = transform.lossyScale;
        // Dividing by the parent's world scale cancels its x and y scaling, so the new sprite
        // draws at its native size. Example: a parent scale of 2 gives 0.5.
        look.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f);
        var body = look.AddComponent<SpriteRenderer>();
        body.sharedMaterial = flat.sharedMaterial;
        body.sortingLayerID = flat.sortingLayerID;
        body.sortingOrder = flat.sortingOrder;
        // Sorting by pivot lets the feet-placed pivot decide draw order against other sprites.
        body.spriteSortPoint = SpriteSortPoint.Pivot;
        body.sprite = firstFrame;
        var animator = look.AddComponent<Animator>();
        animator.runtimeAnimatorController = this.look;
        // Stops the animator completely while the NPC is off screen.
        animator.cullingMode = AnimatorCullingMode.CullCompletely;
        flat.enabled = false;
        foreach (Transform child in transform)
        {
            if (child.name.StartsWith("Sprite (", System.StringComparison.Ordinal) && child.TryGetComponent(out SpriteRenderer rest)) rest.enabled = false;
        }
    }
}
