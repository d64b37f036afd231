/*
 * Checks that the static start gate holds entry once new readable news arrives and opens again
 * when Pass is called, and that accepted news keeps only allowed sprite tags. FrontDoorNews.Accept
 * stores text per owner, and Resolve returns the last text accepted. Each test saves the gate's
 * state first, and Restore puts it back in finally.
 */
using System;

// The start gate is static and read by the running client, so these tests run alone.
[CollectionDefinition("FrontDoorStartGate state", DisableParallelization = true)]
public class FrontDoorStartGateStateCollection { }

[Collection("FrontDoorStartGate state")]
public class FrontDoorStartGateTests
{
    static void Restore(bool passed, Func<bool> canRead)
    {
        // CanReadNews returns true while Pass runs, matching the state in which the first test
        // sees Pass succeed; only then is the saved delegate put back.
        FrontDoorStartGate.CanReadNews = () => true;
        if (passed) FrontDoorStartGate.Pass();
        FrontDoorStartGate.CanReadNews = canRead;
    }

    [Fact]
    public void Only_new_readable_news_holds_the_entry_again()
    {
        var owner = new ObjectHelper();
        Func<bool> canRead = FrontDoorStartGate.CanReadNews;
        bool passed = FrontDoorStartGate.Passed;
        FrontDoorStartGate.CanReadNews = () => true;
        try
        {
            Assert.True(FrontDoorNews.Accept(owner, "Cyrolin Online News\nServers are back."));
            Assert.False(FrontDoorStartGate.Passed);
            Assert.True(FrontDoorStartGate.Pass());

            // The same text accepted again leaves the gate passed, and a 502 page is refused while
            // the stored news stays the last good text.
            Assert.True(FrontDoorNews.Accept(owner, "Cyrolin Online News\nServers are back."));
            Assert.False(FrontDoorNews.Accept(owner, "502 Bad Gateway"));
            Assert.True(FrontDoorStartGate.Passed);
            Assert.Equal("Cyrolin Online News\nServers are back.", FrontDoorNews.Resolve(owner));

            // Only a different readable text closes the gate again.
            Assert.True(FrontDoorNews.Accept(owner, "Cyrolin Online News\nNew event."));
            Assert.False(FrontDoorStartGate.Passed);
        }
        finally { Restore(passed, canRead); }
    }

    [Fact]
    public void Accepted_news_keeps_only_listed_sprites_in_their_plain_form()
    {
        var owner = new ObjectHelper();
        bool passed = FrontDoorStartGate.Passed;
        try
        {
            FrontDoorNews.Accept(owner, "Cyrolin Online News\nBugs <sprite name=bug_report_v3 /> here <sprite name=\"skull\"><sprite=0></sprite>");
            // The unquoted self-closing sprite comes back quoted and without the slash. The
            // unlisted skull sprite, the numbered sprite form and the closing tag are all removed.
            Assert.Equal("Cyrolin Online News\nBugs <sprite name=\"bug_report_v3\"> here ", FrontDoorNews.Resolve(owner));
        }
        finally { Restore(passed, FrontDoorStartGate.CanReadNews); }
    }
}
