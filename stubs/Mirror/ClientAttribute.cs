// Stands in for Mirror's ClientAttribute: marks a method meant to run on a client only.
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute { }
}
