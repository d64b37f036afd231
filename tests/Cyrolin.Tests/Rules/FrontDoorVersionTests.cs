/*
 * Checks the client's version state and the in-app update flow. Apply compares the recommended and
 * minimum builds from the remote data, per owner, against the running build, and Visible and
 * Required report whether an update is suggested or forced. Update runs a play update flow as an
 * enumerator and falls back to opening the store. The tests drive it by calling MoveNext in a
 * loop, and each row must leave FrontDoorPlayUpdate.Busy false.
 */
using System;
using System.Collections;

// The version state is static and read by the running client, so these tests run alone.
[CollectionDefinition("FrontDoorVersion state", DisableParallelization = true)]
public class FrontDoorVersionStateCollection { }

[Collection("FrontDoorVersion state")]
public class FrontDoorVersionTests
{
    [Fact]
    public void An_update_is_recommended_below_the_recommended_build_and_required_below_the_minimum()
    {
        var owner = new ObjectHelper();
        try
        {
            // Running build 100 is below the recommended 101 but not below the minimum 100, so the
            // update shows without being forced.
            FrontDoorVersion.Apply(owner, new RemoteData { client_recommended = "101", client_min = "100" }, "100");
            Assert.False(FrontDoorVersion.Required(owner));
            Assert.True(FrontDoorVersion.Visible(owner));

            FrontDoorVersion.Apply(owner, new RemoteData { client_recommended = "100", client_min = "101" }, "100");
            Assert.True(FrontDoorVersion.Required(owner));

            // An unreadable minimum keeps the last one.
            FrontDoorVersion.Apply(owner, new RemoteData { client_recommended = "100", client_min = "soon" }, "100");
            Assert.True(FrontDoorVersion.Required(owner));

            FrontDoorVersion.Apply(owner, new RemoteData { client_recommended = "100", client_min = "100" }, "100");
            Assert.False(FrontDoorVersion.Visible(owner));
        }
        finally
        {
            // The minimum is reset to 0 so a forced update does not stay in the static version
            // state after the test.
            FrontDoorVersion.Apply(owner, new RemoteData { client_min = "0" }, "100");
        }
    }

    /// <summary>
    /// The enumerator yields once before reporting, so the start is reported from a later step of
    /// the flow, and it can throw only after reporting.
    /// </summary>
    static IEnumerator Reports(bool ok, Action<bool> started, bool throws)
    {
        yield return null;
        started(ok);
        if (throws) throw new InvalidOperationException("play broke");
    }

    [Theory]
    [InlineData("ok", 0)]
    [InlineData("declined", 1)]
    [InlineData("throws at once", 1)]
    [InlineData("throws later", 1)]
    [InlineData("called again while busy", 0)]
    public void The_play_update_falls_back_to_the_store_once_unless_it_started(string play, int storeOpens)
    {
        int opens = 0;
        Func<bool, Action<bool>, IEnumerator> flow = (must, started) => play switch
        {
            "throws at once" => throw new InvalidOperationException("no play"),
            "declined" => Reports(false, started, false),
            "throws later" => Reports(true, started, true),
            "called again while busy" => Nested(started),
            _ => Reports(true, started, false),
        };
        IEnumerator Nested(Action<bool> started)
        {
            // The inner Update starts while the outer one is still running its flow. The expected
            // total of 0 means the inner store fallback, worth 10, never runs, and the outer flow
            // then reports a start.
            var inner = FrontDoorVersion.Update(true, (m, s) => Reports(false, s, false), () => opens += 10);
            while (inner.MoveNext()) yield return inner.Current;
            started(true);
        }

        var routine = FrontDoorVersion.Update(true, flow, () => opens++);
        while (routine.MoveNext()) { }

        // A decline, an exception thrown before the flow yields, and an exception after a reported
        // start each open the store once; a clean start never opens it.
        Assert.Equal(storeOpens, opens);
        Assert.False(FrontDoorPlayUpdate.Busy);
    }
}
