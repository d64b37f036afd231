/// <summary>
/// DailyMoodRules.Parse and State turn the server's reply into a panel state. A recorded up or down
/// vote shows even when the player is ineligible, and an eligible player with an unknown vote can
/// vote. Missing, broken or not-ok replies hide the panel.
/// </summary>
public class DailyMoodRulesTests
{
    [Theory]
    [InlineData(null, DailyMoodRules.Hidden)]
    [InlineData("{not json", DailyMoodRules.Hidden)]
    [InlineData("{\"ok\":false,\"eligible\":true}", DailyMoodRules.Hidden)]
    [InlineData("{\"ok\":true,\"eligible\":false,\"vote\":\"up\"}", DailyMoodRules.VotedUp)]
    [InlineData("{\"ok\":true,\"eligible\":true,\"vote\":\"down\"}", DailyMoodRules.VotedDown)]
    [InlineData("{\"ok\":true,\"eligible\":true,\"vote\":\"sideways\"}", DailyMoodRules.CanVote)]
    [InlineData("{\"ok\":true,\"eligible\":false}", DailyMoodRules.Hidden)]
    public void The_mood_panel_shows_a_recorded_vote_a_vote_button_for_the_eligible_or_nothing(string reply, int state)
    {
        Assert.Equal(state, DailyMoodRules.State(DailyMoodRules.Parse(reply)));
    }
}
