using Mirror;
using UnityEngine;

public static class EnemyPlateState
{
    public struct Look
    {
        public bool Bar;
        public bool Frame;
        public bool Striped;
    }

    // Bar + frame: I currently have this enemy's aggro.
    // The striped bar adds one thing: ANOTHER player holds the aggro.
    public static Look Resolve(bool shows, bool targetsMe, bool claimedByOther) {
        // The frame appears only when targetsMe. Stripes need a visible bar, so shows=false,
        // targetsMe=false, claimedByOther=true shows nothing.
        bool bar = shows || targetsMe;
        return new Look { Bar = bar, Frame = targetsMe, Striped = bar && claimedByOther };
    }

    // Out-of-combat bar rule, after the client's bar mode: Always = every
    // enemy wears its bar; the default mode = behind a hit that left it
    // below full; otherwise when targeted or fighting me.
    public static bool BarShows(NameplatePrefs.EnemyBarMode mode, bool hurt,
        bool targeted, bool fightsMe) {
        switch (mode) {
            case NameplatePrefs.EnemyBarMode.Always: {
                return true;
            }
            // default(EnemyBarMode) is the enum's zero value, the hurt-only mode; every other
            // non-Always value uses targeted || fightsMe.
            default: return mode == default(NameplatePrefs.EnemyBarMode) ? hurt : targeted || fightsMe;
        }
    }

    // Plate-rect hit test, grown by padding on every side.
    public static bool PlateHit(Bounds plate, Vector2 point, float padding) {
        // Edges are inclusive and only x and y are tested; z is ignored.
        return point.x >= plate.min.x - padding && point.x <= plate.max.x + padding && point.y >= plate.min.y - padding && point.y <= plate.max.y + padding;
    }
}

public class EnemyClaimBarLook : MonoBehaviour
{
    public const string SpriteName = "enemy_claim_bar_striped";
    static Sprite _striped;
    public static Sprite StripedSprite {
        get {
            // The cache is shared by all bars and stays null until the resources DB exists, so
            // each get retries while it is null.
            if (_striped == null && list_of_resourcesDB.instance != null)
                _striped = list_of_resourcesDB.instance.getSpriteFromUi2Atlas(SpriteName);
            return _striped;
        }
        set => _striped = value;
    }

    UnityEngine.UI.Image bar;
    Sprite ownSprite;
    Color ownColor;
    bool claimed; // currently showing stripes?

    public static void Set(UnityEngine.UI.Image hpBar, bool claimedByOther) {
        if (hpBar == null) return;
        var look = hpBar.GetComponent<EnemyClaimBarLook>();
        if (look == null) {
            // The component is added lazily, only when a bar is first claimed; bars never claimed
            // never get one.
            if (!claimedByOther) return;
            look = hpBar.gameObject.AddComponent<EnemyClaimBarLook>();
            look.bar = hpBar;
        }
        look.Apply(claimedByOther);
    }

    void Apply(bool claimedByOther) {
        // Skipping unchanged calls keeps the saved own sprite from being overwritten with the
        // striped one.
        if (bar == null || claimed == claimedByOther) return;
        if (claimedByOther) {
            // With no striped sprite, claimed stays false so a later call can retry.
            var s = StripedSprite; if (s == null) return;
            ownSprite = bar.sprite;
            ownColor = bar.color;
            bar.sprite = s;
            bar.color = Color.white; // let the authored look show
            claimed = true;
        } else {
            bar.sprite = ownSprite;
            bar.color = ownColor;
            claimed = false;
        }
    }
}
