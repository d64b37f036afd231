/*
 * Shows the attacker's side of a monster attack: charge and slash effects, muzzle flashes, effects
 * on the defender, and beams. Every effect row comes from ElementRow, which mixes the part with
 * the current difficulty step. StartBeam draws a beam line with a tiled sprite renderer taken from
 * the VfxPlayer slot pool and adds it to the instance's list. Each beam then moves only when Tick
 * is called. Tick re-aims every beam at the target's chest and advances its frames. After 0.3
 * seconds, Tick returns the renderer to the pool and plays the end effect.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Body-side of a monster attack: element rows, melee slash projection, beam drawing.</summary>
public sealed class MonsterAttackFxPlayer
{
    public const string BEAM_ID = "en_beam";
    private const string BEAM_CHARGE = "en_beam@charge";
    private const string BEAM_HIT = "en_beam@hit";
    private const string BEAM_END = "en_beam@end";
    private const string BEAM_PIECE = "beam";
    private const float BEAM_SECONDS = 0.3f;
    private const int MAX_BEAMS = 16;
    private const int LEFT = 1;

    private readonly List<BeamLine> beams = new List<BeamLine>(MAX_BEAMS);

    public static int ElementRow(in MonsterFxPart part)
    {
        // When no PlayerStatsCache is present, difficulty step 0 is used.
        int step = PlayerStatsCache.Instance != null ? PlayerStatsCache.Instance.DifficultyStep : 0;
        return MonsterAttackFxMap.ElementRow(in part,
            (int)DifficultyTable.BandElement(step), DifficultyTable.IsMixStep(step));
    }

    /// Self-side presentation: charge, melee release slash.
    public static void PlayAttackerSide(EnemyAnimator body, MonsterAttackFx fx, int facing, bool local)
    {
        if (body == null || fx == null)
        {
            return;
        }
        foreach (var part in fx.Parts)
        {
            Vector2 point;
            if (part.Place == MonsterFxPlace.Release)
            {
                point = body.AttackPoint(fx.Release, facing);
            }
            else if (part.Place == MonsterFxPlace.Front)
            {
                point = body.AttackPoint(fx.Front, facing);
            }
            else if (part.Place == MonsterFxPlace.Self)
            {
                // Self parts use a zero offset, so they appear at the body's own point. Places not
                // handled here, such as Target, are skipped and left to PlayOnTarget.
                point = Vector2.zero;
            }
            else
            {
                continue;
            }
            PlayAtBody(in part, body.transform, point, facing, local);
        }
    }

    /// Muzzle flash for projectile shots.
    public static void PlayMuzzle(EnemyAnimator body, MonsterAttackFx fx, in MonsterFxPart shot, int facing, bool local)
    {
        VfxDef def;
        // A muzzle flash is shown only for parts whose effect definition has a Projectile.
        if (!VfxPlayer.Instance.TryGetDef(shot.Id, out def) || def.Projectile == null)
        {
            return;
        }
        PlayAtBody(in shot, body.transform, body.AttackPoint(fx.Release, facing), facing, local);
    }

    /// Defender-side presentation at attack time: slash prediction + impact flash.
    public static void PlayOnTarget(MonsterAttackFx fx, Transform target, float attackerX, bool local, bool melee, bool crit)
    {
        if (fx == null || target == null)
        {
            return;
        }
        foreach (var part in fx.Parts)
        {
            if (part.Place != MonsterFxPlace.Target || !MonsterAttackFxMap.PlaysTargetPart(part.Id, melee, crit))
            {
                continue;
            }
            VfxPlayer.Instance.Play(part.Id, new VfxSpot
            {
                Follow = target,
                Anchor = VfxAnchor.Body,
                Row = ElementRow(in part),
                FlipX = attackerX > target.position.x,
                Local = local,
            });
        }
    }

    /// Beam hit effect on the target.
    public static void PlayBeamHit(in MonsterFxPart beam, Transform target, bool local)
    {
        if (target == null)
        {
            return;
        }
        VfxPlayer.Instance.Play(BEAM_HIT, new VfxSpot
        {
            Follow = target,
            Anchor = VfxAnchor.Body,
            Row = ElementRow(in beam),
            Local = local,
        });
    }

    /// Beam line from the attacker's release point to the target's chest; the end stays where the target was last seen.
    public void StartBeam(EnemyAnimator body, MonsterAttackFx fx, in MonsterFxPart beam, int facing, Transform target, bool local)
    {
        // At most 16 beams can be drawn at once, and further requests are ignored. The charge
        // effect below still plays even if a later step fails to draw the line.
        if (body == null || target == null || beams.Count >= MAX_BEAMS)
        {
            return;
        }
        int row = ElementRow(in beam);
        Vector3 from = body.AttackPoint(fx.Release, facing);
        VfxPlayer.Instance.Play(BEAM_CHARGE, new VfxSpot
        {
            Follow = body.transform,
            Position = from,
            Anchor = VfxAnchor.BodyPoint,
            Row = row,
            Local = local,
        });

        VfxDef def;
        if (!VfxPlayer.Instance.TryGetDef(BEAM_ID, out def))
        {
            return;
        }
        var line = VfxHazardPiece.Find(def, BEAM_PIECE);
        if (line == null)
        {
            return;
        }
        // The element row is clamped to the rows the beam piece has. For example, row 5 on a piece
        // with 3 rows uses row 2.
        var frames = VfxLibrary.PieceFrames(def, line.Piece, "front", Mathf.Clamp(row, 0, line.Piece.Rows - 1));
        if (frames == null || frames[0] == null)
        {
            return;
        }
        var sr = VfxPlayer.Instance.Slots.Acquire();
        if (sr == null)
        {
            return;
        }
        sr.sortingLayerName = "AlwaysAbovePlayer";
        sr.sortingOrder = 50;
        // Tiled, continuous drawing repeats the sprite along the beam's length instead of
        // stretching it.
        sr.drawMode = SpriteDrawMode.Tiled;
        sr.tileMode = SpriteTileMode.Continuous;
        var span = VfxTarget.Get(target);
        var item = new BeamLine
        {
            Renderer = sr,
            Frames = frames,
            To = span,
            From = from,
            LastEnd = span.Chest,
            Start = Time.time,
            Row = row,
            FrameMs = Mathf.Max(1, line.Piece.Ms),
            Local = local,
        };
        beams.Add(item);
        // The beam is placed at once, so it is correct on its first frame before any Tick runs.
        Place(item, Time.time);
    }

    public void Tick(float now)
    {
        // The loop runs backward so that RemoveAt does not skip the next entry. A beam also ends
        // early if its renderer has been destroyed.
        for (int i = beams.Count - 1; i >= 0; i--)
        {
            var b = beams[i];
            if (b.Renderer == null || now - b.Start >= BEAM_SECONDS)
            {
                End(b);
                beams.RemoveAt(i);
                continue;
            }
            Place(b, now);
        }
    }

    private static void Place(BeamLine line, float now)
    {
        if (line.To.IsAlive)
        {
            // While the target is alive, the end point follows its chest. After that, it stays
            // frozen at the last chest position seen.
            line.LastEnd = line.To.Chest;
        }
        Vector3 d = line.LastEnd - line.From;
        // The frame index is elapsed milliseconds divided by FrameMs, wrapped over the frame
        // count. For example, 0.25 seconds at 60 ms per frame with 4 frames gives 250/60 = 4, then
        // 4 % 4 = 0. A null frame falls back to frame 0.
        int frame = (int)((now - line.Start) * 1000f / line.FrameMs) % line.Frames.Length;
        var sprite = line.Frames[frame] != null ? line.Frames[frame] : line.Frames[0];
        line.Renderer.sprite = sprite;
        // The renderer's width is set to the beam length and its height kept at the sprite's
        // height. It is rotated by the angle of the start-to-end vector.
        line.Renderer.size = new Vector2(d.magnitude, sprite.bounds.size.y);
        line.Renderer.transform.SetPositionAndRotation(line.From,
            Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg));
    }

    private static void End(BeamLine line)
    {
        if (line.Renderer != null)
        {
            // Draw mode goes back to Simple before the renderer returns to the pool, so its next
            // user does not inherit tiled drawing.
            line.Renderer.drawMode = SpriteDrawMode.Simple;
            VfxPlayer.Instance.Slots.Release(line.Renderer);
        }
        VfxPlayer.Instance.Play(BEAM_END, new VfxSpot
        {
            Position = line.LastEnd,
            Anchor = VfxAnchor.World,
            Row = line.Row,
            Local = line.Local,
        });
    }

    private static void PlayAtBody(in MonsterFxPart part, Transform body, Vector2 at, int facing, bool local)
    {
        int row = ElementRow(in part);
        VfxPlayer.Instance.Play(part.Id, new VfxSpot
        {
            Follow = body,
            Position = at,
            Anchor = VfxAnchor.BodyPoint,
            Row = MonsterAttackFxMap.EffectRow(in part, row, facing),
            FlipX = facing == LEFT && !part.Facing,
            Local = local,
        });
    }

    /// <summary>
    /// Holds the state of one live beam. LastEnd holds the end point while the target is gone.
    /// </summary>
    private sealed class BeamLine
    {
        public SpriteRenderer Renderer;
        public Sprite[] Frames;
        public VfxTarget To;
        public Vector3 From;
        public Vector3 LastEnd;
        public float Start;
        public int Row;
        public int FrameMs;
        public bool Local;
    }
}
