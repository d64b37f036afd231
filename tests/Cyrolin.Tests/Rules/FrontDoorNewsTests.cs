/*
 * Checks how the front-door news is chosen and vetted. A translation is used only when its header
 * names the digest of the current English text and its body is readable. The digest normalises the
 * English first, and readability rejects error pages, title-only text and unknown tags. Wiki links
 * are told apart from other links, and feed paths are built per language. Marked builds a
 * translation with a leading BOM and a CRLF after the header comment.
 */
using System;
using System.Security.Cryptography;
using System.Text;

public class FrontDoorNewsTests
{
    const string English = "Cyrolin Online News\nServers are back.";

    static string Marked(string digest, string body) => "\uFEFF<!-- en:" + digest + " -->\r\n" + body;

    [Fact]
    public void A_translation_is_used_only_when_marked_with_the_current_english_and_readable()
    {
        string current = FrontDoorNews.SourceDigest(English);

        // The digest is written in upper case here, so the comparison with the current digest must
        // ignore case.
        Assert.Equal("Los servidores", FrontDoorNews.Pick(English, Marked(current.ToUpperInvariant(), "Los servidores")));
        Assert.Equal(English, FrontDoorNews.Pick(English, Marked(FrontDoorNews.SourceDigest("old news"), "Los servidores")));
        Assert.Equal(English, FrontDoorNews.Pick(English, "Los servidores"));
        // A marked translation with the current digest still loses to English when its body uses a
        // tag outside the known set.
        Assert.Equal(English, FrontDoorNews.Pick(English, Marked(current, "<script>x</script>")));
        Assert.Equal(English, FrontDoorNews.Pick(English, null));
    }

    [Fact]
    public void The_english_digest_ignores_line_endings_outer_space_and_a_bom()
    {
        string expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("a\nb"))).ToLowerInvariant();
        // The BOM, the leading and trailing spaces and the final newline are dropped and CRLF
        // becomes LF, leaving "a\nb" to hash, while a space inside the text still counts.
        Assert.Equal(expected, FrontDoorNews.SourceDigest("\uFEFF a\r\nb \n"));
        Assert.NotEqual(expected, FrontDoorNews.SourceDigest("a b"));
    }

    /// <summary>
    /// A bare less-than sign and a bold tag are fine. A title plus a bold title line, an error line
    /// anywhere, or an iframe each make the text unreadable.
    /// </summary>
    [Theory]
    [InlineData("Cyrolin Online News\n<b>Hello</b> a < b", true)]
    [InlineData("Cyrolin Online News\r\n <b>AOO News</b>", false)]
    [InlineData("503 - Service Unavailable\nCyrolin Online News\nHello", false)]
    [InlineData("Cyrolin Online News\n<iframe src=x>Hello", false)]
    [InlineData(null, false)]
    public void Readable_news_has_a_line_besides_titles_known_tags_only_and_no_server_error(string text, bool readable)
    {
        Assert.Equal(readable, FrontDoorNews.IsReadableNews(text));
    }

    [Theory]
    [InlineData("https://WIKI.gamesite.example/page", true)]
    [InlineData("https://gamesite.example/links/?lang=en&target=wiki", true)]
    [InlineData("https://gamesite.example/links?target=wikis", false)]
    [InlineData("https://gamesite.example/news?target=wiki", false)]
    [InlineData("/links?target=wiki", false)]
    public void Only_the_wiki_host_and_the_marked_links_route_are_wiki_links(string url, bool wiki)
    {
        // Host matching ignores case, and the links route also matches with a trailing slash and
        // other query parameters. The target must equal wiki exactly, and relative URLs never
        // count. ResolveNewsLinkUrl returns null for wiki links and the URL unchanged otherwise.
        Assert.Equal(wiki, FrontDoorNews.IsWikiUrl(url));
        Assert.Equal(wiki ? null : url, FrontDoorNews.ResolveNewsLinkUrl(url));
    }

    [Theory]
    [InlineData("Spanish", new[] { "/news.php", "/news_es.php" })]
    [InlineData("PortugueseBR", new[] { "/news.php", "/news_pt.php" })]
    [InlineData("spanish", new[] { "/news.php" })]
    public void The_english_feed_comes_first_and_a_translation_only_for_an_exact_language_name(string language, string[] paths)
    {
        // Language matching is case-sensitive, so "spanish" gets only the English feed.
        Assert.Equal(paths, FrontDoorNews.FeedPaths(language));
    }
}
