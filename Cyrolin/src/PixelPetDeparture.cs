/*
 * Spawns a stand-alone sprite object that copies the source's position, rotation, world scale,
 * layer, material, color and sorting. It then steps the pet animation after Unsummon on each
 * Update until it finishes, and destroys itself. A timed Destroy also ends it, based on clip 12's
 * frame count at 0.125 s per frame plus 0.1 s. A nonzero sheet kind is requested in Play and
 * released in OnDestroy.
 */
using UnityEngine;

/// Plays a pet's dismissal pose and removes a copied body after its last frame.
public sealed class PixelPetDeparture : MonoBehaviour
{
    SpriteRenderer body;
    Sprite[] frames;
    PixelPetAnimation animationPlayer;
    int sheetKind;

    public static void Play(
        SpriteRenderer source,
        Sprite[] sprites,
        PixelPetCatalog.Pet pet,
        int sheetKind = 0)
    {
        // Returns without spawning if sprites are missing, fewer than the pet's frames, or the pet
        // uses the enemy layout.
        if (source == null || sprites == null || sprites.Length < pet.Frames || pet.EnemyLayout)
            return;
        var copy = new GameObject("PetDeparture");
        copy.transform.SetPositionAndRotation(source.transform.position,
            source.transform.rotation);
        copy.transform.localScale = source.transform.lossyScale;
        copy.layer = source.gameObject.layer;
        var departure = copy.AddComponent<PixelPetDeparture>();
        departure.body = copy.AddComponent<SpriteRenderer>();
        departure.body.sharedMaterial = source.sharedMaterial;
        departure.body.color = source.color;
        departure.body.sortingLayerID = source.sortingLayerID;
        departure.body.sortingOrder = source.sortingOrder;
        departure.sheetKind = sheetKind;
        if (sheetKind != 0)
            PetSheetLoader.Request(sheetKind, null);
        departure.frames = sprites;
        departure.animationPlayer = new PixelPetAnimation(pet);
        departure.animationPlayer.Unsummon();
        departure.body.sprite = sprites[departure.animationPlayer.Frame];
        // Eight frames give 1.1 s.
        Destroy(copy, pet.Clips[12].Count * 0.125f + 0.1f);
    }

    void OnDestroy()
    {
        if (sheetKind != 0)
            PetSheetLoader.Release(sheetKind);
    }

    void Update()
    {
        animationPlayer.Advance(Time.deltaTime, false, 0);
        if (animationPlayer.Finished)
        {
            Destroy(gameObject);
            return;
        }
        body.sprite = frames[animationPlayer.Frame];
    }
}
