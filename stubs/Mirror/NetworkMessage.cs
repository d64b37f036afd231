// Stands in for Mirror's NetworkMessage: the marker of every struct sent as a message.
namespace Mirror
{
    public interface NetworkMessage { }
}
