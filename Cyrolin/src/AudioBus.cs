/// <summary>
/// Mixer buses. The values index GameAudio's bus tables, so the order follows its BusNames.
/// </summary>
public enum AudioBus
{
    Master,
    Music,
    Sfx,
    SfxCombat,
    SfxMonsters,
    SfxWorld,
    Ui,
    Ambience,
    SfxFootsteps,
}
