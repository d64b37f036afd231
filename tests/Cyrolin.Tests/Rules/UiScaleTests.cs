/*
 * Checks UiScale's sizing and its saved settings: the touch-target floor, the menu scale for a
 * viewport with and without the phone switch, and how the text, HUD and menu factors snap and
 * clamp as they are set and saved. Each stateful test puts back the static it changes in a finally
 * block, either the phone switch or the data folder.
 */
using System;
using System.IO;
using StandIn;
using UnityEngine;

// UiScale keeps its factors and the phone switch in statics shared with the running client, so
// these tests run alone.
[CollectionDefinition("UiScale state", DisableParallelization = true)]
public class UiScaleStateCollection { }

[Collection("UiScale state")]
public class UiScaleTests
{
    /// <summary>
    /// 65 is 52/0.8; at 1.3 the target stays at 52 rather than 40, and a zero scale still gives a
    /// finite 5200.
    /// </summary>
    [Theory]
    [InlineData(0.8f, 65f)]
    [InlineData(1.3f, 52f)]
    [InlineData(0f, 5200f)]
    public void A_touch_target_covers_at_least_52_pixels_at_any_scale(float scale, float units)
    {
        Assert.Equal(units, UiScale.TouchFloor(scale));
    }

    [Theory]
    [InlineData(false, 1920f, 1080f, 0.85f, 0.85f)]
    [InlineData(false, 1920f, 1080f, 1.5f, 1.1374f)]
    [InlineData(false, 800f, 600f, 0.85f, 0.8f)]
    [InlineData(true, 800f, 600f, 0.85f, 0.4739f)]
    [InlineData(true, 1920f, 1080f, 0.85f, 1f)]
    public void The_menu_scale_follows_the_factor_within_the_safe_area_with_a_text_floor_off_phone(
        bool phone, float width, float height, float factor, float scale)
    {
        // The switch is put back after the assertion so later tests see the client's own setting.
        bool was = UiScale.SimulatePhone;
        UiScale.SimulatePhone = phone;
        try
        {
            Assert.Equal(scale, UiScale.ScaleForViewport(new Vector2(width, height), new Rect(0, 0, width, height), factor), 3);
        }
        finally { UiScale.SimulatePhone = was; }
    }

    [Fact]
    public void Scale_settings_snap_to_the_step_and_stay_within_their_limits()
    {
        // The settings are saved into a folder of this test's own.
        string folder = Engine.DataFolder, own = Path.Combine(Path.GetTempPath(), "uiscale-" + Guid.NewGuid().ToString("N"));
        Engine.DataFolder = own;
        try
        {
            // Reloading after the folder swap starts from this empty folder's values, and the
            // reload in the finally block restores the client's own values.
            UiScale.ReloadSaved();
            UiScale.SetText(1.23f);
            Assert.Equal(1.25f, UiScale.TextFactor, 3);
            UiScale.SetText(2f);
            // A value past the limit is clamped, and the clamped value is the one written to
            // PlayerPrefs.
            Assert.Equal(UiScale.TextMax, PlayerPrefs.GetFloat(UiScale.TextPrefKey), 3);
            UiScale.SetHud(0.1f);
            Assert.Equal(UiScale.HudMin, UiScale.HudFactor, 3);
            UiScale.Set(0.87f);
            Assert.Equal(0.85f, UiScale.Factor, 3);
            UiScale.Set(0.2f);
            Assert.Equal(UiScale.MenuMin, PlayerPrefs.GetFloat(UiScale.PrefKey), 3);
        }
        finally
        {
            Engine.DataFolder = folder;
            UiScale.ReloadSaved();
            Directory.Delete(own, true);
        }
    }
}
