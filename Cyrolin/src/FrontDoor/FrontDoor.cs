/*
 * Turns downloaded text into front-door data. NewsParser checks that a payload is news, splits it
 * into dated entries and reduces its rich-text tags to a small kept set. DownloadDataParser
 * deserialises the world and server XML into WorldInfo and ServerInfo records, and LoginResult
 * carries a login response. Failures reported by the parsers return Success false with an error
 * text; an XmlSerializer exception on malformed XML is not caught here.
 */
using System;
using System.Collections.Generic;

namespace FrontDoor
{
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Serialization;

    public static class NewsParser
    {
        // A payload counts as news when it holds one of these titles.
        public static readonly string[] Titles = { "Cyrolin Online News", "AOO News", "Notícias de Cyrolin Online", "Noticias de Cyrolin Online" };

        /// <summary>
        /// Match is an ordinal, case-sensitive substring test anywhere in the text.
        /// </summary>
        public static bool IsNews(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string title in Titles) if (text.Contains(title)) return true;
            return false;
        }

        // A heading line is 2025-3-8 or 13/05/2026, followed by nothing or by the title.
        private static readonly Regex DatedHeading = new Regex(@"^(?:[ \t]|<[^>]*>|[#*\-])*(\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{2,4})\b.*$", RegexOptions.Multiline);
        /// <summary>
        /// Group 1 is the closing slash, group 2 the tag name, group 3 everything after the name up
        /// to the closing bracket.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<(/?)([A-Za-z]+)([^>]*)>");
        /// <summary>
        /// Applied to a link tag's attribute part; for ="link@abc" it captures abc, stopping at a
        /// quote, whitespace or closing bracket.
        /// </summary>
        private static readonly Regex LinkTarget = new Regex(@"^\s*=\s*""?(?:link@)?([^""\s>]*)");

        public static NewsResult Parse(string text)
        {
            if (!IsNews(text))
                return new NewsResult { Success = false, ErrorText = "error.loading.news" };

            // CRLF is normalised first so the multiline anchors and the later splits on \n see one
            // line ending.
            string source = text.Replace("\r\n", "\n");
            List<NewsEntry> entries = new List<NewsEntry>();
            MatchCollection matches = DatedHeading.Matches(source);
            if (matches.Count == 0)
            {
                // No headings: the whole payload is one entry.
                entries.Add(new NewsEntry { Heading = string.Empty, Body = BoldFirstLine(ConvertTags(source).Trim()) });
                // Only this headless case bolds its first line.
                return new NewsResult { Success = true, Entries = entries };
            }
            for (int i = 0; i < matches.Count; i++)
            {
                Match match = matches[i];
                // A body runs from the end of its heading line to the start of the next heading;
                // text before the first heading is dropped.
                int start = match.Index + match.Length;
                // With headings at offsets 10 and 50 and the first 20 long, the first body is
                // source[30..50) and the last runs to the end.
                int end = i + 1 < matches.Count ? matches[i + 1].Index : source.Length;
                entries.Add(new NewsEntry
                {
                    Heading = ConvertTags(match.Value).Trim(),
                    Body = ConvertTags(source.Substring(start, end - start)).Trim()
                });
            }
            return new NewsResult { Success = true, Entries = entries };
        }

        /// <summary>
        /// Returns the first line that still has text once every tag is stripped, or empty for null
        /// or all-blank input.
        /// </summary>
        public static string Summary(string body)
        {
            foreach (string line in (body ?? string.Empty).Split('\n'))
            {
                string plain = Tag.Replace(line, string.Empty).Trim();
                if (plain.Length > 0) return plain;
            }
            return string.Empty;
        }

        // Keeps b, i and color tags, rewrites link tags to one quoted target, closes a link
        // left open at the end of its line and drops every other tag.
        private static string ConvertTags(string text)
        {
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Link state resets on each line, so a link never spans lines.
                bool linkOpen = false;
                string converted = Tag.Replace(lines[i], match =>
                {
                    bool close = match.Groups[1].Value.Length > 0;
                    string name = match.Groups[2].Value.ToLowerInvariant();
                    switch (name)
                    {
                        case "b":
                        case "i":
                        case "color":
                            return match.Value;
                        case "link":
                            if (close)
                            {
                                // A closing link tag with no open link is dropped.
                                if (!linkOpen) return string.Empty;
                                linkOpen = false;
                                return "</link>";
                            }
                            // A new link opened while one is open closes the first.
                            string reopen = linkOpen ? "</link>" : string.Empty;
                            linkOpen = true;
                            // Yields an empty target when the attributes do not match.
                            string href = LinkTarget.Match(match.Groups[3].Value).Groups[1].Value;
                            return reopen + "<link=\"" + href + "\">";
                        default:
                            return string.Empty;
                    }
                });
                lines[i] = linkOpen ? converted + "</link>" : converted;
            }
            return string.Join("\n", lines);
        }

        // Bolds the first non-empty line.
        private static string BoldFirstLine(string body)
        {
            // Leading blank lines are left as they are; the first non-empty line is trimmed before
            // wrapping.
            string[] lines = body.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.Length == 0) continue;
                lines[i] = "<b>" + trimmed + "</b>";
                break;
            }
            return string.Join("\n", lines);
        }
    }

    public struct LoginResult
    {
        public bool Success;
        public string ErrorText;
        public string Token;
        public int Rebirth;
        public LoginOutcome Outcome;
        /// <summary>
        /// Derived from Outcome, not stored separately.
        /// </summary>
        public bool IsBanned { get { return Outcome == LoginOutcome.Banned; } }
    }

    public static class DownloadDataParser
    {
        public static RemoteDataResult Parse(string xml)
        {
            List<RemoteData> list;
            // DTDs are ignored and no XmlResolver is set, so no external resources are fetched
            // during parsing.
            using (StringReader reader = new StringReader(xml))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                list = new XmlSerializer(typeof(List<RemoteData>)).Deserialize(xmlReader) as List<RemoteData>;

            // Only the first RemoteData element is used, and it must hold at least one world.
            if (list == null || list.Count < 1 || list[0] == null || list[0].all_worlds == null || list[0].all_worlds.Count < 1)
            {
                return new RemoteDataResult { Success = false, ErrorText = "Parsed data empty or missing worlds" };
            }

            RemoteData root = list[0];
            List<WorldInfo> worlds = new List<WorldInfo>();
            foreach (RemoteData.Worlds remoteWorld in root.all_worlds)
            {
                List<ServerInfo> servers = new List<ServerInfo>();
                // A world without a servers list gets an empty list rather than null.
                if (remoteWorld.servers != null)
                {
                    foreach (RemoteData.Servers srv in remoteWorld.servers)
                    {
                        servers.Add(new ServerInfo
                        {
                            Name = srv.name,
                            Population = srv.population,
                            IP = srv.IP,
                            Port = srv.port,
                            ReqRebirth = srv.req_rebirth
                        });
                    }
                }

                worlds.Add(new WorldInfo
                {
                    Title = remoteWorld.title,
                    Description = remoteWorld.description,
                    Rates = remoteWorld.rates,
                    VersionNeeded = remoteWorld.version_needed,
                    EndsOn = remoteWorld.ends_on,
                    Servers = servers
                });
            }

            return new RemoteDataResult
            {
                Success = true,
                GlobalLoginAllowed = root.global_login_allowed,
                Worlds = worlds,
                LocalizationVersion = root.localization
            };
        }

        public static bool LooksLikeDownloadXml(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Accepts an XML declaration after leading whitespace, or the ArrayOfRemoteData root
            // element that XmlSerializer writes for List<RemoteData>.
            return text.TrimStart().StartsWith("<?xml") || text.Contains("<ArrayOfRemoteData");
        }
    }
}
