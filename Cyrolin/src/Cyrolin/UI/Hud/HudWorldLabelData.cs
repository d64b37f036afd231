/*
 * Holds the display data for one world-space label: id, screen anchors, visibility, text, colors,
 * and badge and effect lists. ContentKey joins the displayed fields into one string.
 */
using System;
using UnityEngine;

namespace Cyrolin.UI.Hud
{
    public sealed class HudWorldLabelData
    {
        public int id;

        public Vector2 anchor;

        public string ContentKey
        {
            get
            {
                // Fields are separated by "|" and array entries by ",". The empty default arrays
                // add empty segments, and a null string adds nothing.
                return name + "|" + title + "|" + status + "|" + nameColor.ToString() + "|" + titleColor.ToString() + "|" + string.Join(",", badges) + "|" + string.Join(",", effects);
            }
        }

        public float em = 16f;

        public bool visible = true;

        public Vector2 statusAnchor;

        public Vector2 orbAnchor;

        public int orbCount;

        public Color nameColor = Color.white;

        public Color titleColor = Color.white;

        public string[] badges = Array.Empty<string>();

        public string[] effects = Array.Empty<string>();

        public bool bubbleShown;

        public string name;

        public string title;

        public string status;

        public string debuffs;

        public int debuffHits;
    }
}
