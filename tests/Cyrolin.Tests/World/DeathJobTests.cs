using StandIn;
using Xunit;

// Death and respawn (jobs.md §2 D, 63), played in the shared world: the server's copy of the hero loses its HP.
[Collection("World")]
public class DeathJobTests
{
    readonly WorldFixture world;

    public DeathJobTests(WorldFixture world)
    {
        this.world = world;
        world.ClearCommands();
    }

    // 63: a hero at 0 HP who may not respawn yet can only spectate; once the server allows it, the panel's respawn
    // button asks for the respawn, and the HP coming back closes the panel.
    [Fact]
    public void At_0_HP_the_death_panel_shows_and_respawn_is_asked_for_once_the_server_allows_it()
    {
        PlayerStats server = world.Server<PlayerStats>();
        try
        {
            server.CurrentHP = 0;
            world.Shows("death-action", "Spectate");
            server.allow_respawn = true;
            world.Shows("death-action", "Respawn");
            world.Click("death-action");
            world.LastCommand("CmdRespawn");
        }
        finally
        {
            server.allow_respawn = false;
            server.CurrentHP = 100;
        }
        Assert.True(world.Until(() => Ui.Find("death-action") == null && !world.Client<PlayerDeath>().isPlayerDead));
    }
}
