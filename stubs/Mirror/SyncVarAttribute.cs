// Stands in for Mirror's SyncVarAttribute: marks a field the server sends to the clients; hook names the method called with the old and new value.
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }
}
