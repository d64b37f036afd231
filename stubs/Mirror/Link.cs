// Part of the Mirror stand-in (not Mirror's API): one open connection of a socket transport, which
// carries whole frames in order. Received frames and the close are raised on a background thread.
using System;

namespace Mirror
{
    internal abstract class Link
    {
        public Action<byte[]> Received;
        public Action Closed;
        public string address;

        /// <summary>Starts raising Received/Closed.</summary>
        public abstract void Start();

        /// <summary>Queues or sends one frame; safe from any thread.</summary>
        public abstract void Send(ArraySegment<byte> frame);

        /// <summary>Pushes out what Send queued.</summary>
        public virtual void Flush() { }

        /// <summary>Closes the connection; Closed is raised once.</summary>
        public abstract void Close();
    }
}
