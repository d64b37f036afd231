/*
 * Turns a MediaWiki parse response into a news article whose body is a list of Unity rich-text
 * blocks. Parse validates the JSON and its XHTML, reads the template fields marked by CSS classes,
 * and strips generated page parts. ReadBlocks then walks the remaining DOM in document order.
 * Inline turns each block's nodes into escaped rich text and records the links it allows. Every
 * URL goes through HttpsUrl, which resolves it against the wiki origin chosen from the current
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;


public sealed class WikiNewsArticle
{
    private const string LiveOrigin = "https://wiki.newsdesk.example/";
    private const string DevOrigin = "";
    private static readonly Uri LiveWiki = new Uri(LiveOrigin);
    public static Uri WikiOrigin(bool live)
    {
        if (live) return LiveWiki;
        if (DevOrigin.Length == 0) return null;
        return new Uri(DevOrigin);
    }
    /// <summary>
    /// The live wiki is used when there is no ObjectHelper.Current or it connects to the live
    /// backend. Any other connection type uses the non-live origin, which can be null.
    /// </summary>
    private static Uri Wiki => WikiOrigin(ObjectHelper.Current == null || ObjectHelper.Current.ConnectTo == ObjectHelper.connection_type.Live);
    public int PageId, Revision, NotificationVersion;
    public string Title, Summary, Date, Type, ThumbnailUrl, PageUrl;
    public readonly List<Block> Blocks = new List<Block>();
    public sealed class Block
    {
        public string Kind, Text, RichText, ImageUrl, Marker;
        public readonly Dictionary<string, string> Links = new Dictionary<string, string>();
    }
    public static WikiNewsArticle Parse(string response)
    {
        // Validate before any conversion path can consume unbounded strings or nodes.
        if (string.IsNullOrEmpty(response) || response.Length > 1048576) throw new FormatException("Invalid news response size.");
        var wiki = Wiki ?? throw new FormatException("News wiki is unavailable for this backend.");
        var page = JObject.Parse(response)["parse"] ?? throw new FormatException("Missing wiki article.");
        // Named entities are decoded and re-escaped so the XML reader, which knows only the
        // predefined XML entities, can load the HTML. For example, "&nbsp;" becomes a literal
        // non-breaking space and "&amp;" stays "&amp;". Numeric references do not match and are
        // left to the reader.
        string html = Regex.Replace((string)page["text"] ?? throw new FormatException("Missing article content."), @"&[a-zA-Z][a-zA-Z0-9]+;", m => SecurityElement.Escape(WebUtility.HtmlDecode(m.Value)));
        XElement root;
        // DTDs are refused and no resolver is set, so loading cannot fetch outside content. The
        // character cap matches the response size limit.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 };
        using (var reader = XmlReader.Create(new StringReader(html), settings)) root = XElement.Load(reader);
        XElement meta = root.DescendantsAndSelf().SingleOrDefault(e => HasClass(e, "cyrolin-news-meta")) ?? throw new FormatException("Missing news template.");
        // Single throws if a field is missing from the template or appears twice in it.
        Func<string,string> field = name => meta.Descendants().Single(e => HasClass(e, "cyrolin-news-" + name)).Value.Trim();
        var article = new WikiNewsArticle { PageId = (int)page["pageid"], Revision = (int)page["revid"],
            Title = field("headline"), Summary = field("summary"), Date = field("date"), Type = field("type"),
            NotificationVersion = int.Parse(field("notify")), PageUrl = wiki.AbsoluteUri + "index.php?curid=" + (int)page["pageid"] };
        if (article.PageId <= 0 || article.NotificationVersion <= 0 || string.IsNullOrWhiteSpace(article.Title)) throw new FormatException("Invalid news identity.");
        // The parsed value is discarded. The call only throws on dates that are not in exact
        // year-month-day form, such as ones with a single-digit month.
        DateTime.ParseExact(article.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        article.ThumbnailUrl = ImageUrl(meta.Descendants().FirstOrDefault(e => HasClass(e, "cyrolin-news-thumbnail"))?.Descendants("img").FirstOrDefault());
        meta.Remove();
        // ToList collects the matches first, because removing nodes while Descendants is still
        // being enumerated would disturb the iteration.
        foreach (var generated in root.Descendants().Where(e => (string)e.Attribute("id") == "toc" || HasClass(e, "mw-editsection") || e.Name.LocalName == "script" || e.Name.LocalName == "style").ToList()) generated.Remove();
        article.ReadBlocks(root);
        return article;
    }
    private static bool HasClass(XElement e, string value)
    {
        // Matches whole tokens split on single spaces, so "a b" contains "b" but "ab" does not
        // contain "a". A missing attribute matches nothing.
        return ((string)e.Attribute("class") ?? "").Split(' ').Contains(value);
    }
    /// <summary>
    /// Relative and fragment values resolve against the wiki origin. Returns null for blank or
    /// unparsable input, for non-HTTPS schemes and for URLs carrying user info.
    /// </summary>
    public static string HttpsUrl(string value)
    {
        var wiki = Wiki;
        if (wiki == null || string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(wiki, value, out var url) || url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo)) return null;
        return url.AbsoluteUri;
    }
    /// <summary>
    /// Accepts an img src only when it resolves to the wiki's own host under /images/. A null image
    /// or any other location gives null.
    /// </summary>
    private static string ImageUrl(XElement image)
    {
        var wiki = Wiki;
        string url = HttpsUrl((string)image?.Attribute("src"));
        if (wiki == null || url == null) return null;
        Uri file = new Uri(url);
        return file.Host == wiki.Host && file.AbsolutePath.StartsWith("/images/", StringComparison.Ordinal) ? url : null;
    }
    // Convert the server-rendered article DOM into display blocks. Do not
    // downgrade the native <ol>; its value and li nodes require ordinal
    // markers. Unordered lists retain a stable bullet in each item.
    private void ReadBlocks(XElement parent)
    {
        bool ordered = parent.Name.LocalName == "ol"; long item = 1;
        if (ordered && long.TryParse((string)parent.Attribute("start"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long start)) item = start;
        foreach (var e in parent.Elements())
        {
            string name = e.Name.LocalName;
            if (name == "meta" || name == "input") continue;
            bool heading = Regex.IsMatch(name, "^h[1-6]$");
            // A div counts as a text block only when it has no block-level children. Otherwise it
            // is treated as a container.
            bool text = name == "p" || name == "li" || (name == "div" && !e.Elements().Any(n => new[] { "div", "p", "ul", "ol", "h2", "h3" }.Contains(n.Name.LocalName)));
            // Any other element, such as a table or wrapper, is flattened by recursing into its
            // children.
            if (!heading && !text) { ReadBlocks(e); continue; }
            var source = name == "li" ? new XElement(e) : e; // keep original DOM intact
            // Nested lists are stripped from the copy so the item's text leaves them out.
            // ReadChildLists emits them afterwards, directly below the item.
            if (name == "li") source.Descendants().Where(n => n.Name.LocalName == "ul" || n.Name.LocalName == "ol").Remove();
            string marker = null;
            if (name == "li")
            {
                // With start="3", the items number 3., 4., 5. If the second item has value="10",
                // they number 3., 10., 11.
                if (ordered && long.TryParse((string)e.Attribute("value"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)) item = value; // MediaWiki/HTML ordered-list value override
                marker = ordered ? (item++).ToString(CultureInfo.InvariantCulture) + "." : "•";
            }
            var block = new Block { Kind = heading ? "heading" : name == "li" ? "bullet" : "paragraph", Marker = marker, Text = source.Value.Trim(), ImageUrl = ImageUrl(source.Descendants("img").FirstOrDefault()) };
            block.RichText = string.Concat(source.Nodes().Select(n => Inline(n, block))).Trim();
            // A block with neither text nor an accepted image is dropped, but the list numbering
            // has already advanced past it.
            if (!string.IsNullOrWhiteSpace(block.Text) || block.ImageUrl != null) Blocks.Add(block);
            if (name == "li") ReadChildLists(e);
        }
    }
    /// <summary>
    /// Searches a list item at any depth for nested lists and reads each one through ReadBlocks. It
    /// never descends inside those lists itself.
    /// </summary>
    private void ReadChildLists(XElement parent)
    {
        foreach (var child in parent.Elements())
        {
            if (child.Name.LocalName == "ul" || child.Name.LocalName == "ol") ReadBlocks(child);
            else ReadChildLists(child);
        }
    }
    private string Inline(XNode node, Block block)
    {
        // Text is escaped so that literal angle brackets are not read as rich-text tags.
        if (node is XText text) return SecurityElement.Escape(text.Value);
        if (!(node is XElement e)) return "";
        string n = e.Name.LocalName;
        if (n == "img" || n == "script" || n == "style" || n == "input") return "";
        string inner = string.Concat(e.Nodes().Select(child => Inline(child, block)));
        // Rich Text recognizes hexadecimal colors, so only these two approved colors create styling; all other inline styling is omitted.
        if (n == "br") return "\n"; if (n == "b" || n == "strong") return "<b>" + inner + "</b>"; if (n == "i" || n == "em") return "<i>" + inner + "</i>";
        if (n == "span")
        {
            string style = ((string)e.Attribute("style") ?? "").Replace(" ", "").ToLowerInvariant();
            // Spaces are removed and case is lowered first, so "Color: #C6AB72" matches. Each pair
            // of source colors maps to a single output color.
            if (style.Contains("color:#c6ab72") || style.Contains("color:#d8b76a")) return "<color=#D8B76A>" + inner + "</color>";
            if (style.Contains("color:#db736e") || style.Contains("color:#ff8b8b")) return "<color=#FF8B8B>" + inner + "</color>";
        }
        if (n == "a")
        {
            string href = (string)e.Attribute("href");
            // A fragment such as "#intro" is made absolute against this article's PageUrl, which
            // Parse sets before reading blocks. A link that fails HttpsUrl keeps its text but
            // loses its link.
            if (HttpsUrl(href != null && href.StartsWith("#", StringComparison.Ordinal) ? PageUrl + href : href) is string url)
            {
                // The id comes from the current count, so ids stay unique within the block and Add
                // never meets an existing key.
                string id = "news-link-" + block.Links.Count; block.Links.Add(id, url);
                return "<link=\"" + id + "\"><color=#C9E4F6><u>" + inner + "</u></color></link>";
            }
        }
        return inner;
    }
}
