/// <summary>
/// Parse keeps trimmed lines and skips blanks and # comments, so only toad and slime are listed.
/// Apply masks a listed word whole as *** through digit or symbol swaps, accents and inner bangs,
/// but not inside a longer word. It returns clean text as the same instance.
/// </summary>
public class ChatWordFilterTests
{
    static readonly System.Collections.Generic.HashSet<string> Words = ChatWordFilter.Parse("# comment line\n  toad \r\nslime\n\n#frog\n");

    [Theory]
    [InlineData("a toad here", "a *** here")]
    [InlineData("T04D and $L1M3", "*** and ***")]
    [InlineData("t\u00f3ad", "***")]
    [InlineData("toad!!", "***!!")]
    [InlineData("sl!me", "***")]
    [InlineData("toad!slime!frog", "***!***!frog")]
    [InlineData("toadstool", "toadstool")]
    public void Listed_words_are_masked_whole_through_substitutions_accents_and_bangs(string text, string masked)
    {
        Assert.Equal(masked, ChatWordFilter.Apply(text, Words));
    }

    [Fact]
    public void Clean_text_comes_back_as_the_same_string_and_comment_lines_list_nothing()
    {
        string text = "frog on a log";
        Assert.Same(text, ChatWordFilter.Apply(text, Words));
        Assert.Equal(2, Words.Count);
    }
}
