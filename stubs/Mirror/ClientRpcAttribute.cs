// Stands in for Mirror's ClientRpcAttribute: marks a method the server calls to run it on every client.
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
        public bool includeOwner = true;
    }
}
