// Stand-in for the engine's UnityEngine.Scripting.PreserveAttribute: marks code the linker must keep.
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute
    {
    }
}
