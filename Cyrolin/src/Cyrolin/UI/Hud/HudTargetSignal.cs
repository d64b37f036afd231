/*
 * Snapshot for HUD targeting: target and player screen positions and whether each is on screen,
 * the pick radius, the facing cone and a picture.
 */
using UnityEngine;

namespace Cyrolin.UI.Hud
{
    public struct HudTargetSignal
    {
        public GameObject target;

        public bool targetOnScreen;

        public bool isPlayer;

        public bool playerOnScreen;
        public Vector2 targetAt;
        public Vector2 playerAt;

        public float pickRadius;

        public Vector2 facing;
        public float halfConeDegrees;

        public Sprite picture;
    }
}
