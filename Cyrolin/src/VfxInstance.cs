/*
 * Drives one reusable sprite effect. Build creates a hidden root holding a body child with a
 * SortingGroup, plus one SpriteRenderer per part and segment. Begin configures the effect from a
 * VfxSpot, and Tick runs each update: it loads sprites once the atlas family is available, samples
 * frame and alpha from VfxClock, culls against a camera and redraws only when something changed.
 * Tick returns false when the effect has finished, was stopped immediately, its target died or its
 * atlas took too long to load. End restores the followed body's flash and alpha and reparents the
 * body root under the root.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class VfxInstance
    {
        /// Espera no máximo 300ms por atlas. Efeitos permanentes ou com loading fixo ficam
        /// pendentes até carregar.
        const float LOAD_WAIT_SECONDS = 0.300f;
        /// <summary>
        /// These fields are static and shared by every instance, so the frustum planes are
        /// recomputed only when the camera, Unity frame or time value changes.
        /// </summary>
        static readonly Plane[] CullPlanes = new Plane[6];
        static Camera _sampledCamera;
        static int _sampledUnityFrame;
        static float _sampledTime;

        readonly VfxDef def;
        readonly Transform container;
        readonly int segments;

        Transform root;
        Transform bodyRoot;
        SortingGroup pointGroup;
        VfxTarget groupTarget, flashTarget;
        bool followBody, ready, finishing, keepAlpha;

        /// <summary>
        /// Both arrays are indexed by part, cast from VfxPart, and then by segment; runs adds a
        /// third index for the frame. A null part slot means the definition has no such part.
        /// </summary>
        readonly SpriteRenderer[][] renderers = new SpriteRenderer[5][];
        readonly Sprite[][][] runs = new Sprite[5][][];

        Vector3 fixedPosition;
        Vector2 scale;
        bool flip;
        Color tint = Color.white;
        /// <summary>
        /// A frozenFrame of -1 means the clock is sampled, and a lastFrame of -1 forces the next
        /// Tick to redraw.
        /// </summary>
        int row, visibleMask, frozenFrame = -1;
        ushort segmentMask;
        /// <summary>
        /// start is in seconds. Offsets and stop times are milliseconds since start, and -1 means
        /// unset.
        /// </summary>
        float start, startOffsetMs, stopMs, autoStopMs, lastAlpha;
        int lastFrame;
        float requestedAt;

        Camera _cullCamera;
        bool _skipDefaultCameraCull;
        float _spriteRadius;
        bool _spritesShown;
        bool _poseCached;
        Vector3 _posePosition;

        public VfxHandle Handle;
        public VfxPool Pool;

        internal int ActiveIndex = -1;

        public VfxDef Def => def;
        public bool Active { get; private set; }
        public int RendererCount { get; private set; }

        public Transform Follow => flashTarget != null ? flashTarget.Owner : null;

        /// Multiplica a cor dos sprites. Branco = atlas como desenhado.
        public Color Tint
        {
            get => tint;
            set
            {
                tint = value;
                // Clearing lastFrame makes the next Tick repaint with the new color even if the
                // frame did not change.
                lastFrame = -1;
            }
        }

        public VfxInstance(VfxDef def, Transform container)
        {
            this.def = def;
            this.container = container;
            // Clamped to 1, so each part gets at least one renderer even when the definition
            // declares no segments.
            segments = Mathf.Max(1, def.Segments);
            Build();
        }

        public void Begin(in VfxSpot spot, float now, float holdSeconds, float startOffset)
        {
            // Reuse ends the previous run first, which restores the previous target's body flash
            // and alpha.
            if (Active) End();
            // If either transform was destroyed, the whole hierarchy is rebuilt.
            if (root == null || bodyRoot == null) Build();
            HideRenderers();
            Active = true; finishing = false; ready = false;
            _cullCamera = spot.CullCamera; _skipDefaultCameraCull = spot.SkipDefaultCameraCull; _spriteRadius = 0f; _spritesShown = false;
            lastFrame = -1; lastAlpha = 1f; frozenFrame = -1;
            stopMs = -1f; segmentMask = ushort.MaxValue;
            // A negative hold disables the automatic stop. For example, 0.5 seconds becomes 500
            // ms.
            autoStopMs = holdSeconds >= 0f ? holdSeconds * 1000f : -1f;
            startOffsetMs = startOffset;
            // start is backdated so elapsed time begins at the offset. For example, now 10 with an
            // offset of 250 gives start 9.75.
            start = now - startOffset / 1000f;
            requestedAt = now;
            // An explicit row is clamped to the last row, and a negative row picks a random row in
            // [0, Rows).
            row = spot.Row >= 0 ? Mathf.Min(spot.Row, def.Rows - 1) : UnityEngine.Random.Range(0, def.Rows);
            float factor = spot.Scale > 0f ? spot.Scale : 1f;
            // A zero AxisScale means (1,1) and a non-positive Scale means 1. For example,
            // AxisScale (2,1) with Scale 0.5 gives (1, 0.5).
            scale = (spot.AxisScale == Vector2.zero ? Vector2.one : spot.AxisScale) * factor;
            flip = spot.FlipX;
            // A tint with zero alpha is treated as unset and falls back to white.
            tint = spot.Tint.a > 0f ? spot.Tint : Color.white;
            keepAlpha = false;

            flashTarget = spot.Follow != null ? VfxTarget.Get(spot.Follow) : null;
            // Any Follow receives body flash and alpha. Only Body and BodyPoint anchors parent
            // into the target's group, and only Body tracks the feet every tick.
            groupTarget = spot.Follow != null && (spot.Anchor == VfxAnchor.Body || spot.Anchor == VfxAnchor.BodyPoint)
                ? flashTarget : null;
            followBody = spot.Anchor == VfxAnchor.Body && groupTarget != null;
            fixedPosition = followBody ? Vector3.zero : StartPosition(in spot);
            // A PartMask of 0 selects every part of the definition; otherwise only the shared bits
            // remain visible.
            visibleMask = spot.PartMask != 0 ? spot.PartMask & def.PartMask : def.PartMask;

            ParentBodyRoot();
            Quaternion rotation = spot.Rotation == 0f
                ? Quaternion.identity : Quaternion.Euler(0f, 0f, spot.Rotation);
            root.rotation = rotation;
            bodyRoot.rotation = rotation;
            root.gameObject.SetActive(true);
            // Dropping the old sprite runs, together with ready being false, makes EnsureSprites
            // fetch them again for the new row.
            ClearRuns();
            // Invalidating the cached pose forces PlaceAndScale to write the transforms.
            _poseCached = false;
            PlaceAndScale(Position());
            RendererCount = CountRenderers();
        }

        public void SetSegments(ushort mask)
        {
            segmentMask = mask;
            RendererCount = CountRenderers();
            // Resetting lastFrame forces the next Tick to redraw with the new segments.
            lastFrame = -1;
        }

        /// <summary>
        /// An immediate stop makes the next Tick return false. Otherwise the stop time is recorded
        /// and the earliest wins: stops at 1.2 s and then 1.5 s leave stopMs at 1200.
        /// </summary>
        public void Stop(float now, bool immediate)
        {
            if (!Active) return;
            if (immediate) { finishing = true; return; }
            float stopAt = (now - start) * 1000f;
            if (stopMs < 0f || stopAt < stopMs) stopMs = stopAt;
        }

        /// <summary>
        /// Begin clears this flag again, so it lasts for a single run.
        /// </summary>
        public void KeepBodyAlpha() => keepAlpha = true;

        public bool Tick(float now)
        {
            if (!Active) return false;
            if (root == null || bodyRoot == null) return false;
            if (finishing || (groupTarget != null && !groupTarget.IsAlive)) return false;
            // While sprites are still missing, the effect stays alive and invisible until
            // WaitedTooLong gives up.
            if (!EnsureSprites(now)) return !WaitedTooLong(now);
            float elapsed = (now - start) * 1000f;
            float alpha = 1f;
            int frame = frozenFrame >= 0
                ? frozenFrame
                : VfxClock.Sample(def, elapsed, EffectiveStop(), out alpha);
            // A negative frame from the clock means the animation has run out.
            if (frame < 0) return false;

            // changed is computed before culling. A redraw also happens when sprites were hidden,
            // so an effect coming back into view repaints even on an unchanged frame.
            bool changed = frame != lastFrame || alpha != lastAlpha;
            Vector3 position = Position();
            // Off-screen effects keep running, but their renderers are hidden and placement is
            // skipped.
            if (OutsideView(position, now))
            {
                if (_spritesShown) HideRenderers();
                _spritesShown = false;
                return true;
            }
            PlaceAndScale(position);
            if (changed || !_spritesShown)
            {
                ShowSprites(frame, alpha);
                ShowBody(frame, alpha);
            }
            return true;
        }

        /// Devolve a cor original do corpo. Efeitos de estado pedem para manter o alpha.
        public void End()
        {
            if (!Active) return;
            Active = false;
            // The body is reset only while the target is alive. Flash goes back to 0, and alpha
            // goes back to 1 unless KeepBodyAlpha was called.
            if (flashTarget != null && flashTarget.IsAlive)
            {
                if (def.BodyFlash != null) VfxBody.Flash(flashTarget, 0f);
                if (def.BodyAlpha != null && !keepAlpha) VfxBody.SetAlpha(flashTarget, 1f);
            }
            groupTarget = null;
            flashTarget = null;
            _cullCamera = null; _skipDefaultCameraCull = false; RendererCount = 0; _poseCached = false;
            ClearRuns();
            // The body root may sit under the target's group, so it is brought back under root to
            // keep the reused hierarchy together.
            if (bodyRoot != null && root != null) bodyRoot.SetParent(root, false);
            if (root != null) root.gameObject.SetActive(false);
        }

        // --- internos ---

        void HideRenderers()
        {
            foreach (SpriteRenderer[] part in renderers)
                if (part != null)
                    foreach (SpriteRenderer renderer in part)
                        if (renderer != null) renderer.enabled = false;
        }

        void ShowSprites(int frame, float alpha)
        {
            _spritesShown = true;
            for (int p = 0; p < renderers.Length; p++)
            {
                SpriteRenderer[] part = renderers[p];
                if (part == null) continue;
                for (int s = 0; s < part.Length; s++)
                {
                    SpriteRenderer renderer = part[s];
                    Sprite[] frames = runs[p][s];
                    // A renderer shows only if its part is visible, its segment's sprites are
                    // loaded, the frame exists in that run and the segment is enabled.
                    bool show = (visibleMask & (1 << p)) != 0 && frames != null
                                && frame < frames.Length && frames[frame] != null && SegmentOn(s);
                    renderer.enabled = show;
                    if (!show) continue;
                    renderer.sprite = frames[frame];
                    renderer.color = new Color(tint.r, tint.g, tint.b, tint.a * alpha);
                }
            }
        }

        void ShowBody(int frame, float alpha)
        {
            lastFrame = frame;
            lastAlpha = alpha;
            if (flashTarget == null || !flashTarget.IsAlive) return;
            // Curves are sampled at the current frame, with 0 as the default for flash and 1 for
            // alpha.
            if (def.BodyFlash != null) VfxBody.Flash(flashTarget, VfxDef.ValueAt(def.BodyFlash, frame, 0f));
            if (def.BodyAlpha != null) VfxBody.SetAlpha(flashTarget, VfxDef.ValueAt(def.BodyAlpha, frame, 1f));
        }

        /// <summary>
        /// Definitions without segments ignore segmentMask entirely.
        /// </summary>
        bool SegmentOn(int seg) => def.Segments <= 0 || (segmentMask & (1 << seg)) != 0;

        float EffectiveStop()
            => autoStopMs < 0f ? stopMs : (stopMs < 0f ? autoStopMs : Mathf.Min(stopMs, autoStopMs));

        /// <summary>
        /// With segments, renderer index s loads segment s; otherwise every renderer of a part
        /// loads the chosen row. The run array is reallocated when the renderer count no longer
        /// matches.
        /// </summary>
        bool EnsureSprites(float now)
        {
            if (ready) return true;
            if (!VfxLibrary.IsLoaded(def.AtlasFamily)) return false;
            for (int p = 0; p < renderers.Length; p++)
            {
                if (renderers[p] == null) continue;
                if (runs[p] == null || runs[p].Length != renderers[p].Length)
                    runs[p] = new Sprite[renderers[p].Length][];
                for (int s = 0; s < renderers[p].Length; s++)
                {
                    Sprite[] frames = VfxLibrary.Frames(def, (VfxPart)p, def.Segments > 0 ? s : row);
                    runs[p][s] = frames;
                    if (frames != null) ExpandSpriteRadius(frames);
                }
            }
            // Looping and hold effects restart their clock once sprites arrive. One-shot effects
            // keep their original start, so the time spent loading is skipped from their
            // animation.
            if (def.Loop || def.HasHold) start = now - startOffsetMs / 1000f;
            ApplyLightMaterial();
            ready = true;
            return true;
        }

        bool WaitedTooLong(float now)
        {
            // Loops, holds and background effects never time out and stay pending until their
            // atlas loads.
            if (def.Loop || def.HasHold || def.Priority == VfxPriority.Background) return false;
            return now - requestedAt > LOAD_WAIT_SECONDS;
        }

        Vector3 StartPosition(in VfxSpot spot)
        {
            // A zero position on a grouped target means the effect starts at the target's feet.
            if (spot.Position == Vector2.zero && groupTarget != null)
                return groupTarget.Feet;
            return new Vector3(spot.Position.x, spot.Position.y, 0f);
        }

        Vector3 Position()
        {
            Vector3 v = followBody ? groupTarget.Feet : fixedPosition;
            v.z = 0f;
            return v;
        }

        void ExpandSpriteRadius(Sprite[] frames)
        {
            foreach (Sprite frame in frames)
            {
                if (frame == null) continue;
                Bounds b = frame.bounds;
                // The radius is the sprite center's distance plus its half-diagonal, times the
                // larger scale axis. For example, center (0,1) with extents (0.5,0.5) at scale 2
                // gives about 3.41.
                float radius = (b.center.magnitude + b.extents.magnitude) * Mathf.Max(scale.x, scale.y);
                _spriteRadius = Mathf.Max(_spriteRadius, radius);
            }
        }

        bool OutsideView(Vector3 position, float now)
        {
            // Without an active camera, a fallback camera is resolved unless the default was
            // skipped. With no usable camera, nothing is culled.
            if (_cullCamera == null || !_cullCamera.isActiveAndEnabled)
            {
                if (_skipDefaultCameraCull) return false;
                _cullCamera = VfxPlayer.ResolveCullCamera();
                if (_cullCamera == null || !_cullCamera.isActiveAndEnabled) return false;
            }
            int unityFrame = Time.frameCount;
            if (_sampledCamera != _cullCamera || _sampledUnityFrame != unityFrame || _sampledTime != now)
            {
                GeometryUtility.CalculateFrustumPlanes(_cullCamera, CullPlanes);
                _sampledCamera = _cullCamera;
                _sampledUnityFrame = unityFrame;
                _sampledTime = now;
            }
            // Tests a cube of side twice the sprite radius, centered on the effect.
            return !GeometryUtility.TestPlanesAABB(CullPlanes, new Bounds(position, Vector3.one * (2f * _spriteRadius)));
        }

        void PlaceAndScale(Vector3 position)
        {
            // Mirroring is done with a negative X scale.
            float signedX = flip ? -scale.x : scale.x;
            bool writePose = !_poseCached || !Same(position, _posePosition);
            if (writePose)
            {
                root.position = position;
                root.localScale = new Vector3(signedX, scale.y, 1f);
                _posePosition = position;
                _poseCached = true;
                CountTransformWrites(2);
            }
            // Under root the body inherits the pose, so nothing more is needed unless the pose
            // moved.
            Transform parent = bodyRoot.parent;
            if (parent == root && !writePose) return;
            Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
            // Under the target's group, dividing by the parent's world scale keeps the requested
            // world scale. For example, signedX -1 under a parent with world scale 2 on X gives a
            // local scale of -0.5.
            Vector3 localScale = new Vector3(signedX / NonZero(parentScale.x), scale.y / NonZero(parentScale.y), 1f);
            if (writePose || !Same(bodyRoot.position, position)) { bodyRoot.position = position; CountTransformWrites(1); }
            if (writePose || !Same(bodyRoot.localScale, localScale)) { bodyRoot.localScale = localScale; CountTransformWrites(1); }
        }

        /// <summary>
        /// Exact comparison, so transforms are written only when a value actually differs.
        /// </summary>
        static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        void CountTransformWrites(int writes)
        {
        }

        void ClearRuns()
        {
            foreach (Sprite[][] part in runs)
                if (part != null) Array.Clear(part, 0, part.Length);
        }

        static int CountBits(int mask)
        {
            int count = 0;
            // Each step clears the lowest set bit. For example, 0b1011 takes three steps.
            while (mask != 0) { count++; mask &= mask - 1; }
            return count;
        }

        /// <summary>
        /// Near-zero parent scales are replaced by 1 to avoid dividing by almost nothing.
        /// </summary>
        static float NonZero(float v) => Mathf.Abs(v) < 0.0001f ? 1f : v;

        void ParentBodyRoot()
        {
            if (groupTarget != null)
            {
                // The world position is kept while reparenting under the target's group. The
                // body's own SortingGroup is disabled so its renderers sort inside that group
                // instead.
                bodyRoot.SetParent(groupTarget.Group, true);
                pointGroup.enabled = false;
                return;
            }
            bodyRoot.SetParent(root, false);
            pointGroup.enabled = true;
        }

        int CountRenderers()
        {
            int count = 0;
            for (int p = 0; p < renderers.Length; p++)
                if (renderers[p] != null && (visibleMask & (1 << p)) != 0)
                    count += def.Segments > 0 ? CountBits(segmentMask) : 1;
            return Mathf.Max(1, count);
        }

        // --- construção ---

        void Build()
        {
            // Rebuilding discards any previous hierarchy first.
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            GameObject rootGo = new GameObject("vfx_" + def.Id);
            root = rootGo.transform;
            root.SetParent(container, false);
            GameObject bodyGo = new GameObject("body");
            bodyRoot = bodyGo.transform;
            bodyRoot.SetParent(root, false);
            pointGroup = bodyGo.AddComponent<SortingGroup>();
            pointGroup.sortingLayerName = "PlayerEnem";
            pointGroup.sortingOrder = 0;
            for (int p = 0; p < renderers.Length; p++)
            {
                renderers[p] = null;
                if (!def.HasPart((VfxPart)p)) continue;
                // Back/Front/Fallen devem seguir o corpo; Above/Light ficam no container,
                // onde a camada própria independe de tilt/squash do mob.
                Transform parent = VfxLayers.InBodyGroup((VfxPart)p, def.PartMask) ? bodyRoot : root;
                renderers[p] = new SpriteRenderer[segments];
                for (int s = 0; s < segments; s++) renderers[p][s] = NewRenderer((VfxPart)p, parent);
            }
            // The root starts inactive, and Begin activates it.
            rootGo.SetActive(false);
        }

        SpriteRenderer NewRenderer(VfxPart part, Transform parent)
        {
            GameObject go = new GameObject(part.ToString());
            go.transform.SetParent(parent, false);
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            // VfxLayers supplies each part's sorting layer and order, taking the definition's part
            // mask into account.
            VfxLayers.Resolve(part, def.PartMask, out string layer, out int order);
            renderer.sortingLayerName = layer;
            renderer.sortingOrder = order;
            renderer.enabled = false;
            return renderer;
        }

        /// Parte Light usa o material aditivo; no pool é material compartilhado.
        public void ApplyLightMaterial()
        {
            Material light = VfxLibrary.LightMaterial;
            SpriteRenderer[] renderers = this.renderers[(int)VfxPart.Light];
            // Nothing is applied when the effect has no Light part, the material is unavailable or
            // the followed target has died.
            if (light == null || renderers == null || (groupTarget != null && !groupTarget.IsAlive)) return;
            foreach (SpriteRenderer r in renderers)
                if (r != null) r.sharedMaterial = light;
        }
    }
