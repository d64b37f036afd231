// Stand-in for UnityEngine.DisallowMultipleComponent: a GameObject holds at most one of this component.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}
