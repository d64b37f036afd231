// Stand-in for the CN Controls asset's CnControls.CnInputManager: on-screen sticks and buttons as input axes. None is
// shown here, so every axis rests at 0.
namespace CnControls
{
    public static class CnInputManager
    {
        public static float GetAxis(string axisName) => 0f;
    }
}
