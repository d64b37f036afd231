/*
 * Holds shared static values for the player inventory: a level-100 right-hand item, three tier
 * numbers, and reassignable frame-count and clock delegates.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using System;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using Random = UnityEngine.Random;





public partial class PlayerInventory : NetworkBehaviour
{
    static Item Level100Gear = new Item { ItemLevel = 100, useAs = Item.UseAs.RightHand };
    static readonly int[] KIT_BAND_TIERS = new int[] { 4, 7, 10 };

    static System.Func<int> FrameNow = () => Time.frameCount;
    /// <summary>
    /// Unscaled time keeps advancing when Time.timeScale is zero or changed.
    /// </summary>
    public static System.Func<float> TradeAnswerClock = () => Time.unscaledTime;
}
