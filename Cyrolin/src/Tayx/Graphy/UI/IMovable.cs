/*
 * Graphy module interfaces: one sets a module's state, optionally without notifying anyone; the
 * other sets its screen position.
 */
namespace Tayx.Graphy.UI
{
    public interface IModifiableState    { void SetState   ( GraphyManager.ModuleState    newState,    bool silentUpdate ); }
    public interface IMovable            { void SetPosition( GraphyManager.ModulePosition newModulePosition ); }
}
