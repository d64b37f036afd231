// Stands in for Mirror's PortTransport: a transport that listens on or connects to a port.
namespace Mirror
{
    public interface PortTransport
    {
        ushort Port { get; set; }
    }
}
