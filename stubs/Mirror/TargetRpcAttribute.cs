// Stands in for Mirror's TargetRpcAttribute: marks a method the server calls to run it on one client.
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
    }
}
