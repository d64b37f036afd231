// Stand-in for UI Toolkit's UnityEngine.UIElements.Background: the image of a background (texture, sprite, render texture or vector image).
using System;

namespace UnityEngine.UIElements
{
    public struct Background : IEquatable<Background>
    {
        /// <summary>
        /// Setting one image here keeps the other three. Unity's Background clears the others, so
        /// it holds only one image.
        /// </summary>
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };

        public static implicit operator Background(Texture2D t) => FromTexture2D(t);
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background other) => texture == other.texture && sprite == other.sprite
            && renderTexture == other.renderTexture && vectorImage == other.vectorImage;
        public override bool Equals(object obj) => obj is Background other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
    }
}
