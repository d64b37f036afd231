/*
 * Sets up a networked player object so that only the local player shows an attack-range ring and
 * keeps certain components running. Awake caches the NetworkIdentity. Start calls
 * UpdateRangeDisplay and then shows or hides the range object from a saved preference, while
 * remote copies get the listed components disabled. UpdateRangeDisplay builds the ring's
 * SpriteRenderer on first use and rescales it when the SkillRange stat changes.
 */
using Mirror;
using UnityEngine;
using UnityEngine.U2D;

public class PlayerMPSetup : MonoBehaviour
{
    private NetworkIdentity NetworkIdentity;
    [SerializeField]
    Behaviour[] componenetsToDisable;

    [SerializeField]
    private GameObject playerAttackRange;
    
    /// <summary>
    /// NaN never compares equal, so the first call that has a sprite always applies a scale.
    /// </summary>
    private float displayedRadius = float.NaN;
    private SpriteRenderer rangeRing;

    void Awake()
    {
        NetworkIdentity = GetComponent<NetworkIdentity>();
    }

    public void UpdateRangeDisplay()
    {
        
        // Fetches the identity here in case this runs before Awake.
        if (NetworkIdentity == null)
        {
            NetworkIdentity = GetComponent<NetworkIdentity>();
        }
        

        if (!NetworkIdentity.isLocalPlayer)
        {
            playerAttackRange.SetActive(false);
            if (rangeRing != null) rangeRing.enabled = false;
            return;
        }

        if (rangeRing == null)
        {
            // Reuses an existing SpriteRenderer or adds one, then styles it once; the sprite stays
            // null if neither atlas has it, which makes scaling skip below.
            rangeRing = playerAttackRange.GetComponent<SpriteRenderer>();
            if (rangeRing == null) rangeRing = playerAttackRange.AddComponent<SpriteRenderer>();
            var res = list_of_resourcesDB.ObjectHelper?.list_of_resourcesDB;
            if (res != null)
            {
                rangeRing.sprite = res.getSpriteFromAllAtlas("range_ring_soft")
                                ?? res.getCachedSpriteFromUiAtlas("range_ring_soft");
            }
            rangeRing.color = new Color(1f, 0.92f, 0.75f, 0.35f);
            rangeRing.sortingOrder = 5;
            rangeRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rangeRing.receiveShadows = false;
        }
        rangeRing.enabled = true;

        float r = GetComponent<PlayerStats>().SkillRange;
        // Skips rescaling when the range is unchanged or no sprite is loaded.
        if (r == displayedRadius || rangeRing.sprite == null) return;
        displayedRadius = r;
        // Scales the sprite so its width equals the diameter: r 3 with a sprite 2 units wide gives
        // scale 3.
        playerAttackRange.transform.localScale =
            Vector3.one * (2f * r / rangeRing.sprite.bounds.size.x);
    }


    void Start()
    {
        UpdateRangeDisplay();
        if (NetworkIdentity.isLocalPlayer)
        {
            // A missing preference counts as 1, so the range shows by default.
            if (PlayerPrefs.GetInt("SkillRange", 1) == 1)
            {
                
                playerAttackRange.SetActive(true);
                
            }
            else
            {
                playerAttackRange.SetActive(false);
            }
        }
        else
        {
            playerAttackRange.SetActive(false);
            // Remote copies turn off every component listed in componenetsToDisable.
            DisableComponents();
        }
    }

    void DisableComponents()
    {
        for (int i = 0; i < componenetsToDisable.Length; ++i)
        {
            componenetsToDisable[i].enabled = false;
        }
    }
}
