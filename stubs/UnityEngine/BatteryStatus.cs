// Stand-in for UnityEngine.BatteryStatus: the battery's charging state.
namespace UnityEngine
{
    public enum BatteryStatus
    {
        Unknown,
        Charging,
        Discharging,
        NotCharging,
        Full
    }
}
