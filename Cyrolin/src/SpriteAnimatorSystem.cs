using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Animates one entity's sprite sheet. OnTick does nothing until SetPetSheet has registered this
/// component with TickManager.
/// </summary>
public class SpriteAnimatorSystem : MonoBehaviour, ITickable
{
    public enum npc_type
    {
        enemy, pet, npc
    }

    public enum walking_direction
    {
        down, left, right, up
    }
    [SerializeField] private int skin_id;
    [SerializeField] private SpriteRenderer body_renderer;
    [SerializeField] private float movement_detection_time; // this is how often we should poll our communication manager or transform to see what kind of movement occured
    [SerializeField] private float anim_speed_time; // this is the time that represents a frame in our 4 frames per movement batch
    [SerializeField] private walking_direction walking_dir; // this represents our current walking direction
    [SerializeField] private npc_type npc_type_now;
    [SerializeField] private string skin_routes; // this represents assets/img/sprites/[skin_routes] 
    [SerializeField] private bool is_walking;
    [SerializeField] private Sprite[] body_sprites;
    public PetSystem PetSystem;

    // Claw tips in image pixels, measured from the sprite's top-left corner, one per facing.
    static readonly Vector2[] SporelingClawTips = { new Vector2(28.5f, 56.5f), new Vector2(39.5f, 49.5f), new Vector2(20.5f, 49.5f), new Vector2(34.5f, 31.5f) };
    const int SPORELING_ID = 533;
    const int SPORE_BURST_FRAME = 2;    // the attack frame that releases the burst
    PixelPetAnimation pixelAnimation;   // null for sheets outside the pet catalog, which keep the timer-driven cycle
    public SpriteRenderer Body => body_renderer;
    bool hasSporeBurst;
    Coroutine temp_anim_co;

    void Awake()
    {
        // A pet's body stays hidden until its sheet has loaded.
        if (body_renderer != null && (PetSystem != null || TryGetComponent<PetSystem>(out _)))
            body_renderer.enabled = false;
    }

    /// <summary>
    /// Setting the id starts a sheet request for pets, so Npc_type_now must be set first or the
    /// enemy or npc branch runs instead.
    /// </summary>
    public int Skin_id { get { return skin_id; } set { skin_id = value; point_to_sprite_folders(); } }

    public npc_type Npc_type_now { get => npc_type_now; set { npc_type_now = value; } }

    bool isRegisteredWithTickManager = false;
    void OnDestroy()
    {
        // Releasing bumps the request version, so a sheet that arrives after destroy is dropped.
        // The Instance check covers a TickManager that is already gone.
        ReleasePetSheet();
        if (isRegisteredWithTickManager && TickManager.Instance != null)
        {
            TickManager.Instance.UnregisterTickable(this);
            isRegisteredWithTickManager = false;
        }
    }
    
    private float animationTimer = 0f;
    private float movementDetectionTimer = 0f;
    private int temp_current_frame; // Can be 0-3 | 4-7 | 8-11 | 12-15
    /// <summary>
    /// -1 lies outside every facing block, so the next frame update restarts at the new block's
    /// first frame. Setting the timer to anim_speed_time makes that update happen on the next tick
    /// rather than a full interval later.
    /// </summary>
    private void change_walking_dir(walking_direction new_dir) { if (new_dir != walking_dir) { walking_dir = new_dir; temp_current_frame = -1; animationTimer = anim_speed_time; } }
    public static bool ShouldDraw(SpriteRenderer renderer)
    {
        // Only an enabled renderer that already has a sprite and is off screen defers drawing, so
        // a renderer without a sprite can always receive its first one.
        return renderer == null || !renderer.enabled || renderer.sprite == null || renderer.isVisible;
    }

    public void OnTick(float deltaTime)
    {
        if (!isRegisteredWithTickManager) return;

        if (pixelAnimation != null)
        {
            DetectMovement();

            // Facing indices are down 0, right 1, left 2, up 3, the same order as
            // SporelingClawTips and PlayMinionAttack.
            int facing = walking_dir == walking_direction.right ? 1
                : walking_dir == walking_direction.left ? 2
                : walking_dir == walking_direction.up ? 3 : 0;

            // Fire the burst inside the gap the advance is about to cross, not after.
            if (hasSporeBurst && pixelAnimation.ReachesAttackFrame(deltaTime, SPORE_BURST_FRAME, out int burstFacing))
                PlaySporeBurst(burstFacing);

            pixelAnimation.Advance(deltaTime, is_walking, facing);
            if (all_resources_loaded())
                SetAnimationSprite(body_sprites[pixelAnimation.Frame]);
            return;
        }

        // Handle animation frame updates
        animationTimer += deltaTime;
        // Resetting to 0 drops the overshoot, so each frame lasts at least anim_speed_time.
        if (animationTimer >= anim_speed_time)
        {
            UpdateAnimationFrame();
            animationTimer = 0f;
        }
        
        // Handle movement detection
        movementDetectionTimer += deltaTime;
        if (movementDetectionTimer >= movement_detection_time)
        {
            DetectMovement();
            movementDetectionTimer = 0f;
        }

        // show sprite visibly
        DrawPendingSprite();
    }

    // Keep the latest frame pending while the renderer is off screen, so it is
    // drawn as soon as the entity comes into view.
    void SetAnimationSprite(Sprite sprite)
    {
        pendingSprite = sprite;
        pendingSpriteDraw = true;
        DrawPendingSprite();
    }

    void DrawPendingSprite()
    {
        // A pending frame stays queued until the renderer is on screen again.
        if (!pendingSpriteDraw || body_renderer == null || !ShouldDraw(body_renderer))
            return;

        body_renderer.sprite = pendingSprite;
        pendingSpriteDraw = false;

        if (PetSystem != null && pendingSprite != null)
            UpdatePetLabels();
    }

    void UpdatePetLabels()
    {
        var name = PetSystem.pet_name_text;
        var title = PetSystem.pet_title_text;
        bool nameOn = name != null && name.isActiveAndEnabled;
        bool titleOn = title != null && title.isActiveAndEnabled;
        // Parsed as (neither label shown) or (pet off screen).
        if (!nameOn && !titleOn || !body_renderer.isVisible)
            return;

        // Stand above the pet's label offset, or above the sprite bounds when no offset
        // is set. The title sits above the name when both are shown.
        float top = PetSystem.LabelTopOffset is float.NaN
            ? body_renderer.bounds.max.y
            : body_renderer.transform.position.y + PetSystem.LabelTopOffset;
        // NaN marks an unset offset; the `is` pattern matches NaN where == would not. With top 1.0
        // the name goes to 1.08 and the title to 1.18, or to 1.08 when the name is hidden.
        if (nameOn) SetPetLabelHeight(name.transform, top + 0.08f);
        if (titleOn) SetPetLabelHeight(title.transform, top + (nameOn ? 0.18f : 0.08f));
    }

    static void SetPetLabelHeight(Transform label, float height)
    {
        var p = label.position;
        // Writes only on change, and forces z to 0.
        if (p.y != height || p.z != 0)
            label.position = new Vector3(p.x, height, 0);
    }

    /// <summary>
    /// The sheet is four blocks of four: down 0-3, right 4-7, left 8-11, up 12-15, so right comes
    /// before left, unlike the enum order. Idle shows the block's first frame.
    /// </summary>
    void UpdateAnimationFrame()
    {
        if (!all_resources_loaded()) return;
        
        switch (walking_dir)
        {
            case walking_direction.down:
                if (temp_current_frame < 0 || temp_current_frame > 3)
                    temp_current_frame = 0;
                if (!is_walking)
                    temp_current_frame = 0;
                SetAnimationSprite(body_sprites[temp_current_frame]);
                break;

            case walking_direction.right:
                if (temp_current_frame < 4 || temp_current_frame > 7 || !is_walking)
                    temp_current_frame = 4;
                if (!is_walking)
                    temp_current_frame = 4;
                SetAnimationSprite(body_sprites[temp_current_frame]);
                break;

            case walking_direction.left:
                if (temp_current_frame < 8 || temp_current_frame > 11 || !is_walking)
                    temp_current_frame = 8;
                if (!is_walking)
                    temp_current_frame = 8;
                SetAnimationSprite(body_sprites[temp_current_frame]);
                break;

            case walking_direction.up:
                if (temp_current_frame < 12 || temp_current_frame > 15 || !is_walking)
                    temp_current_frame = 12;
                if (!is_walking)
                    temp_current_frame = 12;
                SetAnimationSprite(body_sprites[temp_current_frame]);
                break;
        }

        // Advancing after drawing lets the counter leave its block, and the next update wraps it
        // back, e.g. walking down plays 0,1,2,3,0.
        if (is_walking)
            temp_current_frame++;
    }

    bool all_resources_loaded()
    {
        // 16 frames is four facings of four frames each. Enabling the renderer here is what
        // reveals a body hidden in Awake or RequestPetSheet.
        if (body_sprites != null && body_sprites.Length >= 16 && body_renderer != null)
        {
            if (!body_renderer.enabled)
                body_renderer.enabled = true;
            return true;
        }
        return false;
    }

    Vector3 temp_Position, temp_diff; // this represents increasing diff no matter if the target is in ahead or in back of the 0,0,0 specially if it comes from one negaive coord to another negative coord
    bool pendingSpriteDraw = false;
    Sprite pendingSprite = null;

    void DetectMovement()
    {
        // Normalising and rounding yields -1, 0 or 1 per axis regardless of step size. A step of
        // (3, 4) gives (0.6, 0.8), rounded to (1, 1); a diagonal like that matches no branch
        // below, so the facing is kept while walking.
        temp_diff = (transform.position - temp_Position).normalized;
        temp_diff.x = Mathf.RoundToInt(temp_diff.x);
        temp_diff.y = Mathf.RoundToInt(temp_diff.y);

        if (temp_diff != Vector3.zero)
        {
            // Movement logic
            is_walking = true;
            
            if (temp_diff.x > 0 && temp_diff.y == 0)
                change_walking_dir(walking_direction.right);
            else if (temp_diff.x == 0 && temp_diff.y < 0)
                change_walking_dir(walking_direction.down);
            else if (temp_diff.x < 0 && temp_diff.y == 0)
                change_walking_dir(walking_direction.left);
            else if (temp_diff.x == 0 && temp_diff.y >= 0)
                change_walking_dir(walking_direction.up);
        }
        else if (pixelAnimation != null || !NeverStops(Skin_id))
        {
            // Idle logic (some pets keep their never-stopping cycle)
            is_walking = false;
        }

        // Sampled after the comparison, so the next call measures only the movement since this
        // one.
        temp_Position = transform.position;
    }

    static bool NeverStops(int id)
    {
        // Some pets and all flying ones keep animating even while standing still;
        // everything else stops when the entity does.
        switch (id)
        {
            case 505:
            case 509:
            case 512:
            case 513:
                return true;
        }
        return PixelPetCatalog.Find(id)?.Flies ?? false;
    }

    // Plays the attack facing toward the target.
    public void PlayMinionAttack(Vector2 toward)
    {
        // The dominant axis picks the facing and ties go vertical, so (1, 1) faces up and a zero
        // vector faces down.
        int facing = Mathf.Abs(toward.x) > Mathf.Abs(toward.y)
            ? (toward.x > 0 ? 1 : 2) : (toward.y > 0 ? 3 : 0);
        // A no-op for sheets outside the pet catalog.
        pixelAnimation?.PlayAttack(facing);
    }

    // The sporeling's little burst, rooted on the claw it's releasing from.
    void PlaySporeBurst(int facing)
    {
        Sprite frame = body_sprites[pixelAnimation.Range.Start + SPORE_BURST_FRAME];
        if (frame == null || body_renderer == null)
            return;

        // Claw tip in image pixels, y down from the top-left corner, converted to the
        // sprite's local space relative to its pivot.
        Vector2 tip = SporelingClawTips[facing];
        // Sprite pivot and rect run y up from the bottom-left, so the tip's y is flipped against
        // the rect height. Example: a 64 px high frame with pivot (32, 0) and tip (28.5, 56.5)
        // gives (-3.5, 7.5) px, which at 32 pixels per unit is (-0.109, 0.234).
        float x = tip.x - frame.pivot.x;
        float y = frame.rect.height - tip.y - frame.pivot.y;
        Vector3 local = new Vector3(x, y) / frame.pixelsPerUnit;
        VfxSpot spot = default;
        spot.Follow = body_renderer.transform;
        // TransformPoint applies the body's scale and rotation; Follow keeps the effect on the
        // moving body.
        spot.Position = body_renderer.transform.TransformPoint(local);
        spot.Anchor = VfxAnchor.BodyPoint;
        VfxPlayer.Instance.Play("pet_spore_burst", in spot);
    }

    // The pet id whose sheet is currently requested.
    int requestedPet;

    // Plays the pet's departure with its loaded sheet; a no-op for anything the catalog doesn't know.
    public void PlayUnsummon()
    {
        var pet = PixelPetCatalog.Find(Skin_id);
        if (pet == null || !gameObject.scene.isLoaded || body_sprites == null)
            return;
        PixelPetDeparture.Play(body_renderer, body_sprites, pet, requestedPet);
    }

    /// <summary>
    /// Only pets load a sheet and return true; enemies and npcs just clear skin_routes.
    /// </summary>
    bool point_to_sprite_folders()
    {
        switch (Npc_type_now)
        {
            case npc_type.enemy:
                skin_routes = $"";
                break;

            case npc_type.pet:
                RequestPetSheet();
                return true;

            case npc_type.npc:
                skin_routes = $"";
                break;
        }

        return false;
    }

    // Bumped on every release, so callbacks of stale sheet requests are ignored.
    int petRequestVersion;

    void RequestPetSheet()
    {
        // Setting the same id again does not reload; id 0 is never treated as already requested.
        if (requestedPet == Skin_id && requestedPet != 0)
            return;

        ReleasePetSheet();

        // Park on an invisible no-sprite state until the sheet arrives; the stale
        // frames of a pet swapped in from another one must not flash meanwhile.
        body_renderer.enabled = false;
        body_renderer.sprite = null;
        body_sprites = null;
        pixelAnimation = null;
        pendingSprite = null;
        pendingSpriteDraw = false;

        requestedPet = Skin_id;
        // Captured so the callback can tell whether a release or a newer request came after it.
        int version = petRequestVersion;

        PetSheetLoader.Request(requestedPet, frames =>
        {
            // this == null is Unity's destroyed-object check; the callback can land after the
            // component is gone.
            if (this == null || version != petRequestVersion) return;

            // A sheet id above 100000 with no frames falls back to its body sheet. Assigning
            // Skin_id runs the setter, which starts that request.
            if (frames == null && Skin_id > 100000)
            {
                Skin_id = MinionRules.BodyOfSheet(Skin_id);
                return;
            }

            SetPetSheet(frames);
        });
    }

    void SetPetSheet(Sprite[] frames)
    {
        var pet = PixelPetCatalog.Find(Skin_id);
        // Catalog pets need their own frame count and other sheets need 16; a short sheet is
        // dropped and the body stays hidden.
        if (frames == null || frames.Length < (pet?.Frames ?? 16))
            return;

        body_sprites = frames;
        pixelAnimation = pet != null ? new PixelPetAnimation(pet) : null;
        hasSporeBurst = pet != null && pet.Id == SPORELING_ID;
        // Catalog pets run at 0.125 s per frame, eight frames a second.
        if (pixelAnimation != null)
            anim_speed_time = 0.125f;

        // Rebasing keeps the jump from an earlier position from counting as a step.
        temp_Position = transform.position;
        body_renderer.sprite = frames[pixelAnimation?.Frame ?? 0];
        body_renderer.enabled = true;
        if (PetSystem != null)
            PetSystem.OnSheetReady(body_renderer);

        if (!isRegisteredWithTickManager)
        {
            TickManager.Instance.RegisterTickable(this);
            isRegisteredWithTickManager = true;
        }
    }

    void ReleasePetSheet()
    {
        petRequestVersion++;
        if (requestedPet == 0) return;
        // Zeroing requestedPet keeps a later release or OnDestroy from releasing the same sheet
        // twice.
        PetSheetLoader.Release(requestedPet);
        requestedPet = 0;
    }
}
