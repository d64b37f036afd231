using System;
using UnityEngine;
using UnityEngine.UIElements;

/// Pixel art from the shared pet sheet.
public sealed class PixelPetShopArt : Image
{
    private int id;
    private bool wholePixels;

    public static void Set(VisualElement element, Sprite sprite, bool wholePixels = false)
    {
        // An earlier call may already have added the thumbnail. It is reused rather than stacked.
        PixelPetShopArt thumbnail = element.Q<PixelPetShopArt>("pixel-pet-thumbnail");
        int id = PetId(sprite);
        // Sprites whose id is not in the pet catalog fall back to the plain atlas icon, including
        // id 0 from a name that did not parse. Any thumbnail left from an earlier pet is hidden.
        if (PixelPetCatalog.Find(id) == null)
        {
            if (thumbnail != null) thumbnail.style.display = DisplayStyle.None;
            AtlasIcon.Set(element, sprite, true);
            return;
        }

        // The host's own background would show behind the thumbnail. The thumbnail spans the whole
        // cell, which can reach past the box, so the host clips it.
        element.style.backgroundImage = StyleKeyword.None;
        element.style.overflow = Overflow.Hidden;

        if (thumbnail == null)
        {
            thumbnail = new PixelPetShopArt { name = "pixel-pet-thumbnail", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.StretchToFill };
            thumbnail.style.position = Position.Absolute;
            element.Add(thumbnail);
            PixelPetShopArt captured = thumbnail;
            // This is registered only when the thumbnail is created, so each host has one resize
            // callback.
            element.RegisterCallback<GeometryChangedEvent>(_ => captured.Fit(), TrickleDown.NoTrickleDown);
        }

        thumbnail.style.display = DisplayStyle.Flex;
        thumbnail.sprite = sprite;
        thumbnail.id = id;
        thumbnail.wholePixels = wholePixels;
        // Fit now as well, because the host may already be laid out and then no geometry event
        // follows.
        thumbnail.Fit();
    }

    private void Fit()
    {
        if (parent == null) return;

        float pixelsPerPoint = wholePixels && panel != null ? panel.scaledPixelsPerPoint : 0f;
        Rect rect = Layout(parent.contentRect, id, pixelsPerPoint);
        if (rect.width <= 0f) return;

        style.left = rect.x;
        style.top = rect.y;
        style.width = rect.width;
        style.height = rect.height;
    }

    /// Fits the pet's preview bounds into `box`, centred. Sizing in whole pixels
    /// gives every hardware pixel a whole texel, which keeps the art sharp.
    /// `pixelsPerPoint` is the panel's render scale, or 0 when no snapping is
    /// wanted, where the helpers pass through.
    public static Rect Layout(Rect box, int id, float pixelsPerPoint)
    {
        PixelPetCatalog.Pet glyph = PixelPetCatalog.Find(id);
        Rect art = PixelPetCatalog.PreviewBounds(id);
        if (glyph == null || art.width <= 0f) return Rect.zero;

        // The scale fits the preview bounds, not the whole cell. Example: a 64x48 box and 16x16
        // bounds give min(4, 3) = 3.
        float viewed = Mathf.Min(box.width / art.width, box.height / art.height);
        if (viewed <= 0f || float.IsNaN(viewed)) return Rect.zero;
        viewed = WholePixelScale(viewed, pixelsPerPoint);

        return new Rect(
            Snap((box.width - art.width * viewed) / 2f - art.xMin * viewed, pixelsPerPoint),
            Snap((box.height - art.height * viewed) / 2f - (glyph.CellHeight - art.yMax) * viewed, pixelsPerPoint),
            glyph.CellWidth * viewed,
            glyph.CellHeight * viewed);
    }

    /// Largest scale not exceeding `scale` whose size is a whole physical pixel
    /// count. Below one physical pixel nothing is gained, so the scale is kept.
    public static float WholePixelScale(float scale, float pixelsPerPoint)
    {
        if (pixelsPerPoint <= 0f) return scale;
        // The 0.001 keeps a product that float error puts just under a whole number from losing a
        // pixel. Example: scale 2.6 at 1.5 pixels per point gives floor(3.9) = 3 pixels, so 2.0
        // points.
        float physical = Mathf.Floor(scale * pixelsPerPoint + 0.001f);
        return physical >= 1f ? physical / pixelsPerPoint : scale;
    }

    private static float Snap(float points, float pixelsPerPoint)
    {
        if (!(pixelsPerPoint > 0f)) return points;
        return Mathf.Round(points * pixelsPerPoint) / pixelsPerPoint;
    }

    private static int PetId(Sprite sprite)
    {
        if (sprite == null) return 0;
        // "ui_pet_12_idle" becomes "12_idle" and yields 12. A name with no number before its first
        // underscore yields 0.
        string name = sprite.name.StartsWith("ui_pet_", StringComparison.Ordinal) ? sprite.name.Substring(7) : sprite.name;

        int underscore = name.IndexOf('_');
        return underscore <= 0 || !int.TryParse(name.Substring(0, underscore), out int id) ? 0 : id;
    }
}
