// Stands in for Mirror's CommandAttribute: marks a method the owning client calls to run it on the server.
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public int channel = Channels.Reliable;
        public bool requiresAuthority = true;
    }
}
