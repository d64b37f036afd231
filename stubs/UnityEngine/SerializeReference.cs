// Stand-in for UnityEngine.SerializeReference: a field saved by reference.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute
    {
    }
}
