/// <summary>
/// Escape key layers for MenuEscape, lowest first: a higher layer answers the key first.
/// Clearing the target is the gameplay layer.
/// </summary>
public enum EscapeLayer
{
    Gameplay,
    TargetClear = Gameplay,
    Hud,
    Window,
    Popup,
    Overlay,
}
