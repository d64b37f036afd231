using Mirror;
using UnityEngine;

/// <summary>Presentation of one town totem's zap: the charge and ground ring while it winds up,
/// then a hit effect on every target and short-lived lightning arcs chained from the crown
/// through them, cleared when the release time ends.</summary>
public sealed class TownTotemZapFx
{
    public readonly struct Arc
    {
        // -1 is the totem crown. Chain targets index that release's fixed order.
        public readonly int From;
        public readonly int To;
        public readonly int CrownSide; // -1 left, 1 right; meaningful only for crownward arcs
        public Arc(int from, int to, int crownSide = 0)
        {
            From = from;
            To = to;
            CrownSide = crownSide;
        }
    }

    public sealed class Chain
    {
        // One crownward arc per equal sector around the crown.
        const int MAIN_ARCS = 5;
        const float HOP_RANGE = 1.5f;
        readonly int[] _main = new int[MAIN_ARCS];
        bool[] _connected = System.Array.Empty<bool>();

        // Ordered pairs (From, To), From -1 = the crown.
        // Reusable storage — `Build` clears it, so steady state makes no allocation.
        public System.Collections.Generic.List<Arc> Arcs { get; }
            = new System.Collections.Generic.List<Arc>(MAX_ARCS);

        public void Build(Vector2 origin, System.ReadOnlySpan<Vector2> feet)
        {
            Arcs.Clear();
            int n = feet.Length;
            // The flags only grow; only the first n are cleared and read.
            if (_connected.Length < n) System.Array.Resize(ref _connected, n);
            System.Array.Clear(_connected, 0, n);

            // Each sector around the crown keeps only its closest body, so the main arcs
            // spread around the totem rather than all going off to one side.
            System.Array.Fill(_main, -1);
            for (int i = 0; i < n; i++)
            {
                Vector2 offset = feet[i] - origin;
                // Negating y makes the angle grow clockwise. Repeat maps it into [0, 2π), so
                // straight up, offset (0, 1), gives 3π/2 and sector 3.
                float angle = Mathf.Repeat(Mathf.Atan2(-offset.y, offset.x), Mathf.PI * 2f);
                // Min keeps a float-rounded angle of exactly 2π in sector 4 instead of an
                // out-of-range 5.
                int cardinal = Mathf.Min(MAIN_ARCS - 1,
                    (int)(angle * MAIN_ARCS / (Mathf.PI * 2f)));
                int held = _main[cardinal];
                // An equal distance keeps the body already held, so ties go to the lower index.
                if (held >= 0 && offset.sqrMagnitude
                    >= (feet[held] - origin).sqrMagnitude) continue;
                _main[cardinal] = i;
            }
            // Bodies left of the crown take its left side, the rest its right side.
            foreach (int i in _main)
            {
                if (i < 0) continue;
                _connected[i] = true;
                Arcs.Add(new Arc(-1, i, feet[i].x < origin.x ? -1 : 1));
            }

            // Then each main arc hops on from body to body until none is left in range.
            foreach (int start in _main)
                for (int from = start; from >= 0 && Arcs.Count < MAX_ARCS;)
                {
                    int to = NearestUnlinked(from, feet);
                    if (to < 0) break;
                    _connected[to] = true;
                    Arcs.Add(new Arc(from, to));
                    from = to;
                }
        }

        int NearestUnlinked(int from, System.ReadOnlySpan<Vector2> feet)
        {
            float latest = HOP_RANGE * HOP_RANGE;
            int best = -1;
            for (int i = 0; i < feet.Length; i++)
            {
                if (_connected[i]) continue;
                float distance = (feet[i] - feet[from]).sqrMagnitude;
                // The bound starts at HOP_RANGE squared (2.25), so a body exactly 1.5 away still
                // links. Among equal distances the first found wins. The hop's own start is
                // already connected and never picks itself.
                if (distance > latest || (distance == latest && best >= 0)) continue;
                latest = distance;
                best = i;
            }
            return best;
        }
    }

    // The animation frame of the release.
    public const int RELEASE_FRAME = 7;
    public const string ARC_ID = "totem_zap_arc";
    public const float HIT_SCALE = 0.75f;

    // Crownward arcs start this far left or right of the crown.
    const float CROWN_SIDE = 0.26f;
    const int MAX_ARCS = 20;
    const float ARC_SECONDS = 0.3f;
    const int ARC_VARIANTS = 6;
    const float ARC_FRAME_SECONDS = 0.06f;
    // Hops between bodies draw thinner than the crownward arcs.
    const float HOP_THICKNESS = 3f / 5f;

    static readonly Unity.Profiling.ProfilerMarker DrawSegmentsMarker
        = new Unity.Profiling.ProfilerMarker("TownTotemZapFx.DrawSegments");

    readonly EnemyAnimator _body;
    readonly Chain _chain = new Chain();
    readonly int[] _tilesPerArc = new int[MAX_ARCS];   // segment tiles along each released arc
    readonly System.Collections.Generic.List<SpriteRenderer> _renderers
        = new System.Collections.Generic.List<SpriteRenderer>();
    readonly Sprite[] _frames = new Sprite[ARC_VARIANTS]; // the loaded town's arc frames
    Vector2[] _feet = System.Array.Empty<Vector2>();
    VfxTarget[] _bodies = System.Array.Empty<VfxTarget>(); // parallel to _feet; resolved at release
    VfxHandle _charge;
    VfxHandle _ring;
    int _visible;
    float _releasedAt;
    string _town;     // which frames `_frames` holds
    Camera _camera;   // the view the arcs are culled against
    float _arcPadding; // the sprite's own height above the line's anchor, for view culling

    public TownTotemZapFx(EnemyAnimator body)
    {
        _body = body;
    }

    /// <summary>Server charge (<paramref name="targets"/> null) or its release.</summary>
    public static void Receive(uint netId, string town, Vector2 origin,
        TownTotemZapTarget[] targets)
    {
        if (!TownTotems.IsTown(town)) return; // unknown name: drop, never touch the atlas

        // The charge and release play on the totem's own animator when it is spawned here.
        if (NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity identity)
            && identity.TryGetComponent(out EnemyAnimator animator))
        {
            if (targets == null) animator.TownZapFx.Begin(town, origin);
            else animator.TownZapFx.Release(town, origin, targets);
            return;
        }

        // With no animator here, a charge shows only the ring and a release only the hits, with no
        // arcs.
        if (targets == null) { PlayRing(town, origin); return; }
        Camera camera = ViewCamera();
        foreach (TownTotemZapTarget target in targets)
            PlayHit(town, target, FindTarget(target.NetId), camera);
    }

    void Begin(string town, Vector2 origin)
    {
        if (_body.IsDead) return;
        _body.BeginTownZap(Time.time);
        _ring = PlayRing(town, origin);
        _charge = VfxPlayer.Instance.Play(TownTotemFx.Id(town, "zap_charge"), new VfxSpot
        {
            Follow = _body.transform,
            Position = _body.TownCrown,
            Anchor = VfxAnchor.BodyPoint
        });
    }

    // The ring lies flat on the ground at the crown.
    static VfxHandle PlayRing(string town, Vector2 origin)
    {
        return VfxPlayer.Instance.Play(TownTotemFx.Id(town, "zap_ring"), new VfxSpot
        {
            Position = origin,
            Anchor = VfxAnchor.Ground
        });
    }

    void Release(string town, Vector2 origin, TownTotemZapTarget[] targets)
    {
        StopCharge();
        _releasedAt = Time.time;
        _body.EndTownZap(_releasedAt, targets.Length > 0);
        // Clears the last release's bodies before anything is resolved, so no stale entry survives
        // past the new target count.
        System.Array.Clear(_bodies, 0, _bodies.Length);

        // An empty release still ends the wind-up on the body and hides any arcs left over.
        if (targets.Length == 0) { ClearArcs(); return; }

        // _feet and _bodies grow together and only grow, so they stay parallel.
        if (_feet.Length < targets.Length)
        {
            System.Array.Resize(ref _feet, targets.Length);
            System.Array.Resize(ref _bodies, targets.Length);
        }
        _camera = ViewCamera();
        for (int i = 0; i < targets.Length; i++)
        {
            _feet[i] = targets[i].Position;
            _bodies[i] = FindTarget(targets[i].NetId);
            PlayHit(town, targets[i], _bodies[i], _camera); // impact frame per target
        }

        // Hits were already played above, so a failed load still shows them.
        if (!LoadArcFrames(town)) { ClearArcs(); return; } // atlas not baked: hits only, no arcs
        _chain.Build(origin, System.MemoryExtensions.AsSpan(_feet, 0, targets.Length));
        for (int arc = 0; arc < _chain.Arcs.Count; arc++)
        {
            Arc pair = _chain.Arcs[arc];
            Vector2 from = pair.From < 0
                ? CrownStart(_body.TownCrown, pair.CrownSide)
                : Chest(pair.From);
            // Tile counts are fixed at release. PlaceSegment later stretches the same tiles as
            // bodies move.
            _tilesPerArc[arc] = SegmentCount(_frames[0], from, Chest(pair.To));
        }
        DrawArcs(0f);
    }

    // The camera that hit effects and arcs are culled against.
    static Camera ViewCamera()
    {
        return ObjectHelper.Current != null ? ObjectHelper.Current.GetTrackedMainCamera() : Camera.main;
    }

    static VfxTarget FindTarget(uint id)
    {
        return NetworkClient.spawned.TryGetValue(id, out NetworkIdentity identity)
            ? VfxTarget.Get(identity.transform)
            : null;
    }

    static void PlayHit(string town, TownTotemZapTarget target, VfxTarget body, Camera camera)
    {
        bool local = body != null && VfxHits.IsLocal(body.Owner.gameObject);
        VfxPlayer.Instance.Play(TownTotemFx.Id(town, "zap_hit"), new VfxSpot
        {
            Follow = body != null ? body.Owner : null,
            Position = target.Position,
            Anchor = body != null ? VfxAnchor.Body : VfxAnchor.World,
            Local = local,
            CullCamera = local ? null : camera,
            SkipDefaultCameraCull = local,
            Scale = HIT_SCALE
        });
    }

    // Each totem kind's arc frames take ARC_VARIANTS rows, in `TownTotems.TOWNS` order,
    // after one leading band.
    public static int ArcFirstRow(string town)
    {
        // With six variants, the town at index 1 takes rows 12 to 17.
        return (System.Array.IndexOf(TownTotems.TOWNS, town) + 1) * ARC_VARIANTS;
    }

    // Fetched once per totem kind.
    bool LoadArcFrames(string town)
    {
        // After a failed load _town stays null, so the next release tries again.
        if (_town == town) return true;
        _town = null;
        _arcPadding = 0f;
        VfxDef def = VfxTable.Find(ARC_ID);
        for (int i = 0; i < _frames.Length; i++)
        {
            Sprite[] baked = VfxLibrary.Frames(def, VfxPart.Main, ArcFirstRow(town) + i);
            if (baked == null || baked[0] == null) return false;
            _frames[i] = baked[0];
            // How far the sprite reaches off its line, above or below, pads the culling view.
            Bounds frame = baked[0].bounds;
            // The larger of the frame's reach below and above its pivot.
            _arcPadding = Mathf.Max(_arcPadding, Mathf.Max(-frame.min.y, frame.max.y));
        }
        _town = town;
        return true;
    }

    public void Tick(float now)
    {
        if (_chain.Arcs.Count == 0) return;
        if (now >= _releasedAt + ARC_SECONDS) { ClearArcs(); return; }
        DrawArcs(now - _releasedAt);
    }

    // Drops the arcs and hides every segment.
    void ClearArcs()
    {
        _chain.Arcs.Clear();
        _camera = null;
        System.Array.Clear(_bodies, 0, _bodies.Length);
        HideAfter(0);
    }

    // A live target's chest; otherwise a little above where it was hit.
    Vector2 Chest(int index)
    {
        VfxTarget target = _bodies[index];
        return target != null && target.IsAlive ? (Vector2)target.Chest
            : _feet[index] + Vector2.up * ARC_SECONDS;
    }

    void DrawArcs(float elapsed)
    {
        int sprite = 0;
        // Frames advance every 0.06 s, so the 0.3 s lifetime spans frames 0 to 5.
        int frame = Mathf.FloorToInt(elapsed / ARC_FRAME_SECONDS);
        Vector2 crown = _body.TownCrown;
        bool rotationless = _camera != null && _camera.isActiveAndEnabled
            && _camera.orthographic && _camera.transform.rotation == Quaternion.identity;
        Rect view = rotationless ? PaddedView() : default;
        for (int arc = 0; arc < _chain.Arcs.Count; arc++)
        {
            Arc pair = _chain.Arcs[arc];
            Vector2 from = pair.From < 0
                ? CrownStart(crown, pair.CrownSide)
                : Chest(pair.From);
            Vector2 to = Chest(pair.To);
            // Culling only runs under an unrotated orthographic camera.
            if (rotationless && !CrossesView(from, to, view)) continue;
            using (DrawSegmentsMarker.Auto())
            {
                // The offset of 3 per arc keeps neighbouring arcs on different variants. At frame
                // 2, arc 1 uses (2 + 3) % 6 = 5.
                Sprite arcFrame = _frames[(frame + arc * 3) % ARC_VARIANTS];
                int tiles = _tilesPerArc[arc];
                for (int segment = 0; segment < tiles; segment++)
                {
                    // Renderer indices run across all drawn arcs in order, and a culled arc takes
                    // none.
                    SpriteRenderer renderer = Renderer(sprite++);
                    // Every segment of an arc carries the same frame: lay them end to end.
                    if (renderer.sprite != arcFrame) renderer.sprite = arcFrame;
                    PlaceSegment(renderer, from, to, segment, tiles, pair.From < 0);
                    if (!renderer.enabled) renderer.enabled = true;
                }
            }
        }
        // Disables renderers that the previous draw used and this one did not.
        HideAfter(sprite);
    }

    // The rendered view in world space, padded by the sprite's own height above its anchor
    // line, so every test below decides against what is actually on screen. A rotated camera
    // doesn't get here: the caller leaves rotationless culling off for it.
    Rect PaddedView()
    {
        // The distance from the camera to the z = 0 plane, where the arcs are laid out.
        float zDistance = -_camera.transform.position.z;
        Vector2 min = _camera.ViewportToWorldPoint(new Vector3(0f, 0f, zDistance));
        Vector2 max = _camera.ViewportToWorldPoint(new Vector3(1f, 1f, zDistance));
        return Rect.MinMaxRect(min.x - _arcPadding, min.y - _arcPadding,
                               max.x + _arcPadding, max.y + _arcPadding);
    }

    // A straight line *can* pass through a view window without either endpoint touching it;
    // clip it to the view's X range, then compare that part's Y range with the view.
    static bool CrossesView(Vector2 from, Vector2 to, Rect view)
    {
        float minX = Mathf.Min(from.x, to.x);
        float maxX = Mathf.Max(from.x, to.x);
        if (maxX < view.xMin || minX > view.xMax) return false;
        float vertical0 = from.y;
        float vertical1 = to.y;
        if (from.x != to.x)
        {
            // Vertical segments keep their endpoints' Y range; dividing by zero would
            // give infinities there.
            float slope = (to.y - from.y) / (to.x - from.x);
            // From (0, 0) to (4, 4) with the view's x range [1, 2] clips to y 1 to 2.
            vertical0 = from.y + (Mathf.Max(minX, view.xMin) - from.x) * slope;
            vertical1 = from.y + (Mathf.Min(maxX, view.xMax) - from.x) * slope;
        }
        return Mathf.Max(vertical0, vertical1) >= view.yMin
            && Mathf.Min(vertical0, vertical1) <= view.yMax;
    }

    public static int SegmentCount(Sprite sprite, Vector2 from, Vector2 to)
    {
        float tileLength = sprite.rect.width / sprite.pixelsPerUnit;
        // At least one tile. With a one-unit tile, 2.4 units rounds to 2 tiles.
        return Mathf.Max(1, Mathf.RoundToInt(Vector2.Distance(from, to) / tileLength));
    }

    public static void PlaceSegment(SpriteRenderer renderer, Vector2 from, Vector2 to,
                                    int tile, int count, bool main)
    {
        Vector2 step = (to - from) / count;
        float tileLength = renderer.sprite.rect.width / renderer.sprite.pixelsPerUnit;
        renderer.transform.SetPositionAndRotation(
            from + step * tile,
            Quaternion.Euler(0f, 0f, Mathf.Atan2(step.y, step.x) * Mathf.Rad2Deg));
        // Stretches each tile to span exactly one step: 2.4 units over 2 tiles scales each to 1.2.
        renderer.transform.localScale = new Vector3(
            step.magnitude / tileLength, main ? 1f : HOP_THICKNESS, 1f);
    }

    public static Vector2 CrownStart(Vector2 crown, int side)
    {
        // Side 0, the hop arcs' default, returns the crown itself.
        return crown + Vector2.right * (CROWN_SIDE * side);
    }

    SpriteRenderer Renderer(int index)
    {
        if (index < _renderers.Count) return _renderers[index];
        // Renderers are created on demand and kept until Dispose.
        SpriteRenderer created = new GameObject("Totem zap segment").AddComponent<SpriteRenderer>();
        created.transform.SetParent(VfxPlayer.Instance.Container, false);
        created.sortingLayerName = "AlwaysAbovePlayer";
        _renderers.Add(created);
        return created;
    }

    void HideAfter(int count)
    {
        // The first _visible renderers are the enabled ones.
        for (int i = count; i < _visible; i++) _renderers[i].enabled = false;
        _visible = count;
    }

    void StopCharge()
    {
        VfxPlayer.Instance.Stop(_charge);
        VfxPlayer.Instance.Stop(_ring);
        // Resets the handles so a later stop is given None rather than effects already stopped.
        _charge = _ring = VfxHandle.None;
    }

    public void Dispose()
    {
        StopCharge();
        foreach (SpriteRenderer renderer in _renderers)
            if (renderer != null) Object.Destroy(renderer.gameObject);
    }
}
