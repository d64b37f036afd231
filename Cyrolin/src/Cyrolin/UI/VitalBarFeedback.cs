/*
 * Draws short-lived feedback over a UI bar that shows a 0..1 value. When the value drops, an
 * orange strip covers the lost part, and when it rises, a pale green strip covers the gained part.
 * Each strip stays fully visible for a short hold and then fades out. VitalBarFeedback keeps the
 * timing and range state. NativeVitalBarFeedback owns the child Images; on each Refresh it feeds
 * the value into that state, then lays out the strips and up to four buff icons.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Cyrolin.UI {
public sealed class VitalBarFeedback {
    /// <summary>
    /// A highlight is fully opaque for HoldSeconds after it starts, then fades linearly to zero
    /// over FadeSeconds, so it is gone 0.6 s after its start.
    /// </summary>
    public const float HoldSeconds = .4f, FadeSeconds = .2f;
    bool initialized, lossActive, gainActive;
    /// <summary>
    /// Times, on the caller's clock, at which the current loss and gain highlights began; they stay
    /// unchanged while further drops or rises extend an active highlight.
    /// </summary>
    float lossAt, gainAt;
    public float Current {get; private set;}
    /// <summary>
    /// The loss strip spans Current up to LossEnd, and the gain strip spans GainStart up to
    /// Current, both within the bar's 0..1 range.
    /// </summary>
    public float LossEnd {get; private set;}
    public float GainStart {get; private set;}
    public float LossOpacity {get; private set;}
    public float GainOpacity {get; private set;}
    /// <summary>
    /// Time at which the loss highlight's opacity reaches zero.
    /// </summary>
    public float LossDeadline { get { return this.lossAt + VitalBarFeedback.HoldSeconds + VitalBarFeedback.FadeSeconds; } }

    public void Reset() {
        this.initialized = this.lossActive = this.gainActive = false;
        this.LossOpacity = this.GainOpacity = this.GainStart = this.LossEnd = this.Current = 0;
    }

    public void Set(float value, float now) {
        // NaN becomes 0, and anything else is clamped to 0..1.
        value = float.IsNaN(value) ? 0f : Mathf.Clamp01(value);
        // Expiring finished highlights first means a drop after a completed fade starts a new
        // highlight instead of extending the old range.
        this.Tick(now);
        // The first value after construction or Reset only sets the baseline, so no strip appears.
        if (!this.initialized) {
            this.initialized = true;
            this.LossEnd = this.GainStart = this.Current = value;
        } else if (value < this.Current) {
            // A new loss takes the previous value as its upper edge; a further drop while it is
            // active keeps the highest edge and does not restart the timer. Example: 0.8 to 0.6 at
            // t=0 gives lossAt 0 and LossEnd 0.8; then 0.6 to 0.4 at t=0.3 keeps LossEnd 0.8, so
            // the strip covers 0.4..0.8 and is gone by t=0.6.
            if (!this.lossActive) {
                this.lossAt = now;
                this.LossEnd = this.Current;
                this.lossActive = true;
            } else this.LossEnd = Mathf.Max(this.LossEnd, this.Current);
        } else if (value > this.Current) {
            // Mirrors the loss case: the gain strip's lower edge is the lowest value seen since
            // the gain began.
            if (!this.gainActive) {
                this.gainAt = now;
                this.GainStart = this.Current;
                this.gainActive = true;
            } else this.GainStart = Mathf.Min(this.GainStart, this.Current);
        }
        this.Current = value;
        // Recomputed after Current changes so that a highlight that just started gets opacity 1 at
        // once.
        this.Tick(now);
    }

    public void Tick(float now) {
        this.LossOpacity = this.lossActive ? Opacity(now - this.lossAt) : 0f;
        this.GainOpacity = this.gainActive ? Opacity(now - this.gainAt) : 0f;
        // Once faded out, a highlight is cleared so the next change in that direction opens a
        // fresh one.
        if (this.LossOpacity <= 0f) this.lossActive = false;
        if (this.GainOpacity <= 0f) this.gainActive = false;
    }

    /// <summary>
    /// Example: elapsed 0.5 gives 1 - 0.1/0.2 = 0.5; any elapsed up to 0.4 clamps to 1, and from
    /// 0.6 on it clamps to 0.
    /// </summary>
    static float Opacity(float elapsed) { return Mathf.Clamp01(1f - (elapsed - VitalBarFeedback.HoldSeconds) / VitalBarFeedback.FadeSeconds); }
}

public sealed class NativeVitalBarFeedback {
    /// <summary>
    /// Index i in ProtectionIds, ProtectionKeys and Protections refers to the same buff, and to bit
    /// i of ProtectionMask.
    /// </summary>
    public static readonly int[] ProtectionIds = {10, 13, 15, 16};
    public static readonly string[] ProtectionKeys = {"buff_10", "buff_13", "buff_15", "buff_16"};
    public readonly VitalBarFeedback State = new VitalBarFeedback();
    public readonly Image Loss;
    public readonly Image Gain;
    public readonly Image[] Protections;
    readonly Image bar;

    public NativeVitalBarFeedback(Image source, bool protections) {
        this.bar = source;
        this.Loss = this.Layer("health-recent-loss", new Color(1f, .72f, .32f));
        this.Gain = this.Layer("health-recent-gain", new Color(.72f, 1f, .86f));
        // Without protections the array is empty, so every icon loop does nothing.
        this.Protections = new Image[protections ? ProtectionIds.Length : 0];
        for (int i = 0; i < this.Protections.Length; i++) {
            Image icon = this.Layer("health-protection-" + ProtectionIds[i], Color.white);
            icon.preserveAspect = true;
            RectTransform t = icon.rectTransform;
            // Icons are centred at quarter-width spacing along the top edge (x 0.125, 0.375,
            // 0.625, 0.875). Each is a square 2.2 times the bar's height, measured once here, and
            // sits 0.7 of its size above the edge.
            t.anchorMin = t.anchorMax = new Vector2(.125f + i * .25f, 1f);
            float s = source.rectTransform.rect.height * 2.2f;
            t.sizeDelta = new Vector2(s, s);
            t.anchoredPosition = new Vector2(0f, s * .7f);
            this.Protections[i] = icon;
        }
        // Starts every layer hidden.
        this.Reset();
    }

    Image Layer(string name, Color color) {
        // Creates a child of the bar on the bar's layer; raycastTarget false keeps the overlay
        // from catching pointer input.
        var game = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) {layer = this.bar.gameObject.layer};
        game.transform.SetParent(this.bar.transform, false);
        Image image = game.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    public static int ProtectionMask(IList<int> buffs) {
        int mask = 0;
        if (buffs == null) return mask;
        for (int i = 0; i < buffs.Count; i++) {
            int id = buffs[i];
            // Example: buffs {15, 3, 10} sets bits 2 and 0, giving 5; unknown ids and duplicates
            // add nothing, and null gives 0.
            for (int j = 0; j < ProtectionIds.Length; j++) if (id == ProtectionIds[j]) mask |= 1 << j;
        }
        return mask;
    }

    public void Refresh(float value, float now, IList<int> buffs = null) {
        this.State.Set(value, now);
        // Strip alphas are scaled so they peak at 0.85 for loss and 0.7 for gain.
        this.Section(this.Loss, this.State.Current, this.State.LossEnd, this.State.LossOpacity * .85f);
        this.Section(this.Gain, this.State.GainStart, this.State.Current, this.State.GainOpacity * .7f);
        int mask = ProtectionMask(buffs);
        for (int i = 0; i < this.Protections.Length; i++) {
            Image icon = this.Protections[i];
            bool active = (mask & (1 << i)) != 0;
            // A sprite is loaded the first time its buff is active, and the second lookup runs
            // only when the first gives null. If both fail, it is tried again on the next Refresh.
            if (active && icon.sprite == null && list_of_resourcesDB.instance != null) {
                list_of_resourcesDB db = list_of_resourcesDB.instance;
                string key = ProtectionKeys[i];
                icon.sprite = db.getSpriteFromAllAtlas(key) ?? db.getCachedSpriteFromUiAtlas(key);
            }
            // Icons follow the bar's own enabled state; enabled is written only when it actually
            // changes.
            bool visible = this.bar.enabled && active && icon.sprite != null;
            if (icon.enabled != visible) icon.enabled = visible;
        }
    }

    void Section(Image image, float start, float end, float opacity) {
        RectTransform t = image.rectTransform;
        // Anchors stretch the image over the full height from start to end. Taking the max keeps
        // anchorMax from falling left of anchorMin, so a reversed range, such as Current rising
        // above LossEnd, collapses to zero width.
        Vector2 min = new Vector2(Mathf.Clamp01(start), 0f), max = new Vector2(Mathf.Max(Mathf.Clamp01(start), Mathf.Clamp01(end)), 1f);
        if (!t.anchorMin.Equals(min)) t.anchorMin = min;
        if (!t.anchorMax.Equals(max)) t.anchorMax = max;
        // Zero offsets make the rect match its anchors exactly.
        if (!t.offsetMax.Equals(Vector2.zero)) t.offsetMax = Vector2.zero;
        if (!t.offsetMin.Equals(Vector2.zero)) t.offsetMin = Vector2.zero;
        Color color = image.color;
        if (!color.a.Equals(opacity)) { color.a = opacity; image.color = color; }
        // Hidden when fully transparent or when the raw range is empty or reversed.
        bool visible = this.bar.enabled && opacity > 0f && end > start;
        if (image.enabled != visible) image.enabled = visible;
    }

    public void Reset() {
        this.State.Reset();
        this.Section(this.Loss, 0f, 0f, 0f);
        this.Section(this.Gain, 0f, 0f, 0f);
        for (int i = 0; i < this.Protections.Length; i++) this.Protections[i].enabled = false;
    }
}
}
