/*
 * Three ambience settings, with On sharing Full's value.
 */
namespace VfxCore
{
    public enum AmbienceQuality : byte { Full, Low, Off, On = Full }
}
