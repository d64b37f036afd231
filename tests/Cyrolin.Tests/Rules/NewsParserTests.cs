/*
 * Checks how NewsParser.Parse turns raw feed text into entries with headings, and how Summary
 * picks a one-line preview. Parse fails with an error text when the feed's title is missing.
 * Otherwise it splits the feed at dated heading lines and rewrites each body's markup to a kept
 * set of tags.
 */
using System.Linq;
using FrontDoor;

public class NewsParserTests
{
    [Fact]
    public void Text_without_a_news_title_is_a_loading_error()
    {
        // A gateway error page has no news title, so Parse fails and reports "error.loading.news"
        // instead of returning an empty feed.
        var result = NewsParser.Parse("<html>502 Bad Gateway</html>");
        Assert.False(result.Success);
        Assert.Equal("error.loading.news", result.ErrorText);
    }

    [Fact]
    public void Dated_headings_split_the_feed_and_only_kept_tags_survive()
    {
        // Only the two dated lines become headings, so the title line before the first heading
        // opens no entry of its own.
        var result = NewsParser.Parse("Cyrolin Online News\r\n## 2025-3-8\r\n<b>Patch</b> <size=5>notes</size>\r\n" +
            "13/05/2026 Cyrolin Online News\nSee <link=a>one<link=\"link@news/42\">two</link></link>\n<link=c>open");

        Assert.True(result.Success);
        Assert.Equal(new[] { "## 2025-3-8", "13/05/2026 Cyrolin Online News" }, result.Entries.Select(e => e.Heading));
        Assert.Equal("<b>Patch</b> notes", result.Entries[0].Body);
        // Bare link targets gain quotes. A nested link closes the outer one before opening. The
        // "link@" prefix is dropped, and the unclosed last link gets a closing tag.
        Assert.Equal("See <link=\"a\">one</link><link=\"news/42\">two</link>\n<link=\"c\">open</link>", result.Entries[1].Body);
    }

    [Fact]
    public void A_feed_without_headings_is_one_entry_with_its_first_line_bolded()
    {
        // The leading blank line is skipped, so the title is the first line; it is wrapped in b
        // inside one entry whose heading is empty.
        var entry = Assert.Single(NewsParser.Parse("\nAOO News\nHello").Entries);
        Assert.Equal(("", "<b>AOO News</b>\nHello"), (entry.Heading, entry.Body));
    }

    [Theory]
    [InlineData("<b></b>\n  <i>First</i> line \nsecond", "First line")]
    [InlineData(null, "")]
    public void A_summary_is_the_first_line_with_text_once_tags_are_gone(string body, string summary)
    {
        // "<b></b>" leaves nothing once tags are stripped, so the next line is chosen and trimmed;
        // null yields an empty string.
        Assert.Equal(summary, NewsParser.Summary(body));
    }
}
