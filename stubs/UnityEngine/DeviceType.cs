// Stand-in for UnityEngine.DeviceType: the kind of device.
namespace UnityEngine
{
    public enum DeviceType
    {
        Unknown,
        Handheld,
        Console,
        Desktop
    }
}
