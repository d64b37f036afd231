using Mirror;
using UnityEngine;

/// <summary>
/// Attached to the totem the server spawns. On each client it shows the
/// banner effect that matches the totem's sprite_id, and removes it again
/// when the totem goes away.
/// </summary>
public class totem_effect : NetworkBehaviour
{
    /// <summary>
    /// World units per pixel. For example, a GroundCentreX of 25 gives an offset of 0.5 units.
    /// </summary>
    private const float PIXEL = 0.02f;
    // A sprite_id with no banner row spawns no banner at all.
    [SyncVar] public int sprite_id = 1;

    VfxHandle _banner;

    /// <summary>
    /// sprite_id is read once here. A later sync does not change the banner.
    /// </summary>
    public override void OnStartClient()
    {
        int row = BannerRow(sprite_id);
        if (row < 0)
            return;

        var def = VfxTable.Find("sk_banners");
        Vector3 pos = transform.position;
        // Shifts by the definition's ground centre so that point lands on the totem. With no
        // definition, there is no shift.
        Vector2 spot = new Vector2(pos.x, pos.y)
            - (def != null ? new Vector2(def.GroundCentreX * PIXEL, def.GroundCentreY * PIXEL) : Vector2.zero);

        // Ground anchor: the banner plants at the totem's feet. Persistent
        // (duration < 0).
        var spec = new VfxSpot { Position = spot, Anchor = VfxAnchor.Ground, Row = row };
        _banner = VfxPlayer.Instance.Play("sk_banners", in spec, -1f);
    }

    public override void OnStopClient()
    {
        // Both stop paths call EndBanner. Resetting the handle makes the second call do nothing.
        EndBanner();
        base.OnStopClient();
    }

    void OnDestroy()
    {
        EndBanner();
    }

    void EndBanner()
    {
        if (_banner.IsValid)
        {
            VfxPlayer.Instance.Stop(_banner, false);
            _banner = VfxHandle.None;
        }
    }

    // Maps a totem sprite_id to its banner row: 5->0, 8->1, 16->2, 1->3,
    // 12->4; anything else has no banner.
    public static int BannerRow(int spriteId)
    {
        switch (spriteId)
        {
            case 5: return 0;
            case 8: return 1;
            case 16: return 2;
            case 1: return 3;
            case 12: return 4;
            // The default sprite_id 1 maps to row 3.
            default: return -1;
        }
    }
}
