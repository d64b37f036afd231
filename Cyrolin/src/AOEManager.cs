using System.Collections.Generic;
using UnityEngine;

// Spawns AOE effects at server-provided coordinates
public class AOEManager : MonoBehaviour
{
    public static AOEManager Instance { get; private set; }
    public ObjectHelper ObjectHelper;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Debug.LogError("[ERROR][AOEManager] Multiple instances of AOEManager found");
            // A second manager removes its whole GameObject, not just this component.
            Destroy(gameObject);
        }
    }

    // Warning cycle played under an attack before it lands; its timing comes from the VfxTable
    private const string WARNING_ID = "gr_warning";

    public List<AudioSource> AudioSources;

    public static readonly string[] STORM_STRIKE_IDS = { "wx_bolt", "wx_scorch" };

    // How the three scale rows live in the sheet
    private static readonly float[] RowSizes = { 1f, 0.8f, 0.5f };

    // Bursts queued behind the wind-up, fired by the manager once each one is due
    private readonly List<PendingBurst> _pending = new List<PendingBurst>(16);

    private struct PendingBurst
    {
        public float At;        // Time.time at which the burst fires
        public string Id;       // Registered VfxDef id
        public VfxSpot Spot;    // Where it fires
    }

    // The size row closest to a nominal size
    public static int RowForSize(float size)
    {
        int best = 0;
        for (int i = 1; i < RowSizes.Length; i++)
        {
            // The strict comparison keeps the earlier row on a tie. For example, 0.65 is 0.15 from
            // both 0.8 and 0.5, so it gets row 1.
            if (Mathf.Abs(size - RowSizes[i]) < Mathf.Abs(size - RowSizes[best])) best = i;
        }

        return best;
    }

    // The lead-in before an attack lands, straight off the table's warning cycle
    public static float FillSeconds()
    {
        VfxDef warning = VfxTable.Find(WARNING_ID);
        if (warning == null || !warning.HasHold) return 0f;

        // Example: Frames 20, HoldTo 7, Ms 50 gives (20 - 7 - 1) × 50 / 1000 = 0.6 s. A missing
        // warning, or one without a hold, gives 0.
        return (warning.Frames - warning.HoldTo - 1) * warning.Ms / 1000f;
    }

    // The draw scale that takes the chosen row to the requested size
    public static float ScaleForSize(float size)
    {
        // Example: size 0.65 gives row 1 and scale 0.65 / 0.8 = 0.8125. Size 2 gives row 0 and
        // scale 2.
        return size / RowSizes[RowForSize(size)];
    }

    // Called when a Aoe spawn event is received
    public void spawnaoe(UnityEngine.Vector2 pos, float delay, float size, AoeVisualFX visualfx)
    {
        // The sound starts before any branch, so every path, including instance_death, plays it.
        PlaySounds(visualfx, delay, pos);

        if(visualfx == AoeVisualFX.instance_death)
        {
            VfxPlayer.Instance.Play("gr_instance_death",
                new VfxSpot { Position = pos, Anchor = VfxAnchor.Ground }, -1f);
            return;
        }

        // A totem's release uses that totem's own warning and strike effects when it has them;
        // otherwise the burst for the effect type is used below.
        string townAoe = TownTotemFx.AreaTown(pos, delay, size, visualfx);
        string townWarnId = TownTotemFx.Id(townAoe, "warn");
        string townStrikeId = TownTotemFx.Id(townAoe, "strike");
        // Both totem ids must exist; otherwise the generic burst path runs. The totem spot has no
        // row or scale, so it ignores the attack size.
        if (townWarnId != null && townStrikeId != null)
        {
            var townSpot = new VfxSpot { Position = pos, Anchor = VfxAnchor.Ground };
            VfxPlayer.Instance.Play(townWarnId, townSpot, -1f);
            PlayTownRelease(townAoe);
            _pending.Add(new PendingBurst { At = Time.time + delay, Id = townStrikeId, Spot = townSpot });
            return;
        }

        string burstId = BurstId(visualfx);
        if (burstId == null) return; // no presentation for an unknown effect type

        // Area bursts follow the attack's size through the closest row and its scale
        int row = RowForSize(size);
        float scale = ScaleForSize(size);
        var warnSpot = new VfxSpot { Position = pos, Anchor = VfxAnchor.Ground, Row = row, Scale = scale };

        // The warning starts so that its fill ends when the attack lands
        VfxPlayer.Instance.Play(WARNING_ID, warnSpot,
            Mathf.Max(0f, delay - FillSeconds()));

        // In a storm a thunder burst is replaced by the storm strike effects
        if (IsStormStrike(visualfx, AmbienceLayer.Storming))
        {
            // The storm strikes use an unscaled spot, while the warning above still follows the
            // attack size. The storm state is read once, at spawn time.
            var storm = new VfxSpot { Position = pos, Anchor = VfxAnchor.Ground };
            foreach (string strikeId in STORM_STRIKE_IDS)
            {
                _pending.Add(new PendingBurst { At = Time.time + delay, Id = strikeId, Spot = storm });
            }

            return;
        }

        _pending.Add(new PendingBurst { At = Time.time + delay, Id = burstId, Spot = warnSpot });
    }

    // Whether this effect meets that foe's lightning in a storm
    public static bool IsStormStrike(AoeVisualFX visualEffect, bool storming)
    {
        return storming && visualEffect == AoeVisualFX.thunder_burst;
    }

    // The burst a given attack type fires, or null for an unknown one
    public static string BurstId(AoeVisualFX visualEffect)
    {
        switch (visualEffect)
        {
            case AoeVisualFX.thunder_burst:
                return "gr_burst_thunder";
            case AoeVisualFX.blood_burst:
                return "gr_burst_blood";
            case AoeVisualFX.spark_burst:
                return "gr_burst_spark";
            case AoeVisualFX.fireball_burst:
                return "gr_burst_fire";
            default:
                return null;
        }
    }

    // Maps a Aoe visual effect type to its corresponding sound clip in the object pool
    public static void PlaySounds(AoeVisualFX visualEffect, float delay, Vector2 pos)
    {
        // Example: delay 2.5 plays at 1.5 s, and any delay under 1 s plays at once. A fireball
        // impact always plays immediately.
        float lead = Mathf.Max(0f, delay - 1f); // One second ahead of the burst
        switch (visualEffect)
        {
            case AoeVisualFX.thunder_burst:
                GameAudio.Play("aoe_thunder", pos, lead);
                break;
            case AoeVisualFX.blood_burst:
                GameAudio.Play("aoe_blood", pos, lead);
                break;
            case AoeVisualFX.spark_burst:
                GameAudio.Play("aoe_spark", pos, lead);
                break;
            case AoeVisualFX.fireball_burst:
                GameAudio.Play("skill_wiz_fire_impact", pos, 0f);
                break;
            case AoeVisualFX.instance_death:
                GameAudio.Play("aoe_blood", pos, lead);
                break;
            default:
                Debug.LogWarning($"[WARNING][AOEManager][PlaySounds] Unhandled visual effect type: {visualEffect}");
                break;
        }
    }

    // Starts the totem's release pose and queues its muzzle burst at the totem's crown
    private void PlayTownRelease(string town)
    {
        EnemyAnimator caster = TownTotemFx.Totem(town);
        // No release burst is queued when the totem is missing or refuses to start its pose.
        if (caster == null || !caster.BeginTownGround(Time.time)) return;

        _pending.Add(new PendingBurst
        {
            At = Time.time + 0.41666666f,
            Id = TownTotemFx.Id(town, "muzzle"),
            Spot = new VfxSpot
            {
                Follow = caster.transform,
                Position = caster.TownCrown,
                Anchor = VfxAnchor.BodyPoint
            }
        });
    }

    private void Update()
    {
        // Walks backwards so that RemoveAt does not skip the entry moved into the freed slot.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (Time.time < _pending[i].At) continue;
            VfxPlayer.Instance.Play(_pending[i].Id, _pending[i].Spot, -1f);
            _pending.RemoveAt(i);
        }
    }

}
