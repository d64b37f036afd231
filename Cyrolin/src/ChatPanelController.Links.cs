/*
 * Builds chat history rows in a UI Toolkit panel and keeps their item-link names, link hit
 * geometry, link tooltip and the sort order of panels opened from links in step. AddEntry chooses,
 * per entry, between a normal line, a revealed muted line and a clickable placeholder. AddLine
 * assembles each row and hands link-bearing bodies to TrackLinkRow, which subscribes once to
 * ItemLinkNames and localization events so later answers rewrite the tracked labels from their
 * stored source. RefillLinkQuestions spends the free ask slots on codes that still need names,
 * visible rows first. Link taps go through HyperlinkDispatch, may show a tooltip placed one
 * scheduler tick later, and raise preview and viewer sort orders, which RestoreLinkedPanels puts
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

public sealed partial class ChatPanelController : MonoBehaviour
{
    /// <summary>
    /// Read by AskFrontLinks and OnLinkNameDropped; while it is false, neither of them re-asks
    /// front link names.
    /// </summary>
    internal bool FrontLinksVisible { get; set; }

    /// <summary>
    /// Only grows in this code: it adds what RaisePreviewDocuments returns, plus one for each
    /// viewer sortingOrder write.
    /// </summary>
    internal int LinkedSortWrites { get; private set; }

    void AddEntry(IRC_UI.ChatEntry entry,
        IRC_UI.ChatChannels channel, bool mixed)
    {
        // The entry is recorded and counted before the hide check, so muted entries count as built
        // rows too.
        shownEntries.Add(entry);
        HistoryRowsBuilt += 1;
        if (!source.HidesLine(entry))
        {
            AddLine(entry.Text, channel, null, true, mixed, entry);
            return;
        }
        // revealedMuted remembers entries the user has already opened, so a rebuild shows them
        // revealed instead of as a placeholder again.
        if (revealedMuted.Contains(entry))
        {
            AddRevealedLine(entry, channel, mixed);
            return;
        }

        VisualElement placeholder = new VisualElement
        {
            name = "chat-muted-line"
        };
        placeholder.AddToClassList("chat-line");
        placeholder.AddToClassList("chat-muted-line");
        // Rich text is off, so the muted notice is shown literally.
        Label mutedCopy = new Label(IRC_UI.MutedLineText)
        {
            enableRichText = false,
            pickingMode = PickingMode.Ignore
        };
        mutedCopy.AddToClassList("chat-copy");
        mutedCopy.AddToClassList("ll-v3-note");
        placeholder.Add(mutedCopy);
        if (channel != null)
        {
            placeholder.style.borderLeftColor = ChannelColor(channel);
        }
        placeholder.RegisterCallback<ClickEvent>(e =>
        {
            e.StopPropagation();
            // A placeholder that is no longer a child of history ignores the click, so a stale row
            // cannot insert into the current list.
            if (history.IndexOf(placeholder) < 0)
            {
                return;
            }
            revealedMuted.Add(entry);
            // The index is taken before AddRevealedLine appends the new row at the end, so it
            // still points at the placeholder. For example, with the placeholder at 3 of 10
            // children, the row is appended at 10, Insert moves it to 3 and shifts the placeholder
            // to 4, and the placeholder is then removed.
            int index = history.IndexOf(placeholder);
            history.Insert(index, AddRevealedLine(entry, channel, mixed));
            placeholder.RemoveFromHierarchy();
        });
        history.Add(placeholder);
    }

    /// <summary>
    /// Relies on AddLine with a null target appending the new row as the last child of history, and
    /// reads it back from there. Passing muted as true keeps the revealed line from being
    /// highlighted as a mention.
    /// </summary>
    VisualElement AddRevealedLine(
        IRC_UI.ChatEntry entry, IRC_UI.ChatChannels channel, bool mixed)
    {
        // Keep muted language readable once requested. Moderation hiding
        // remains handled above, so this cannot reveal a hidden sender.
        AddLine(entry.Text, channel, null, true, mixed, entry, true);
        VisualElement added = history[history.childCount - 1];
        // The revealed row drops the channel accent and is marked as revealed.
        added.style.borderLeftColor = StyleKeyword.Null;
        added.AddToClassList("chat-muted-revealed");
        return added;
    }

    /// <summary>
    /// A non-null target gives the compact layout, and the row goes to target instead of history.
    /// links gates the name-click and link-tap handlers and the reaction rows, and muted suppresses
    /// mention highlighting.
    /// </summary>
    void AddLine(string raw, IRC_UI.ChatChannels channel,
        VisualElement target = null, bool links = true,
        bool mixed = false, IRC_UI.ChatEntry entry = null,
        bool muted = false)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("chat-line");
        bool compact = target != null;
        row.EnableInClassList("chat-line-compact", compact);
        VisualElement heading = new VisualElement();
        heading.AddToClassList("chat-message-heading");
        VisualElement identity = new VisualElement();
        identity.AddToClassList("chat-identity");
        VisualElement meta = new VisualElement();
        meta.AddToClassList("chat-meta");
        // Full rows show identity and meta in a heading above the body. Compact rows put identity
        // first and append meta after the body further down.
        if (!compact)
        {
            heading.Add(identity);
            heading.Add(meta);
            row.Add(heading);
        }
        else
        {
            row.Add(identity);
        }
        if (channel != null)
        {
            row.style.borderLeftColor = ChannelColor(channel);
        }
        // A leading "HH:MM " stamp moves into meta. For example, "12:05 <color=#abc>hi</color>"
        // gives the time "12:05" and the content "<color=#abc>hi</color>". The wrapper is 12
        // characters, so Substring(12, 22 - 12 - 8) keeps "hi", where 8 is the length of
        // "</color>".
        Match clock = Regex.Match(raw, @"^(\d\d:\d\d)\s+");
        string content = raw;
        if (clock.Success)
        {
            Label time = new Label(clock.Groups[1].Value);
            time.AddToClassList("chat-time");
            meta.Add(time);
            content = raw.Substring(clock.Length);
            // Strip the channel colour wrapping the whole line.
            string senderColor = channel == null
                ? "" : "<color=#" + channel.chan_color + ">";
            // The wrapper is only stripped when a timestamp matched and the line is fully wrapped
            // in this channel's colour tag, with the prefix compared case-insensitively.
            if (senderColor.Length > 0 &&
                content.StartsWith(
                    senderColor, StringComparison.OrdinalIgnoreCase) &&
                content.EndsWith("</color>"))
            {
                content = content.Substring(
                    senderColor.Length, content.Length - senderColor.Length - 8);
            }
        }
        if (channel != null)
        {
            // Whisper channels are prefixed with "@". The label is inserted at index 0 of meta so
            // it comes before the time.
            Label origin = new Label(
                channel.chan_type == IRC_UI.channel_type.whisp
                    ? "@" + channel.user_chan : channel.user_chan)
            {
                tooltip = channel.user_chan
            };
            origin.enableRichText = false;
            origin.AddToClassList("chat-origin");
            origin.style.color = ChannelColor(channel);
            meta.Insert(0, origin);
        }
        // Parse separates badges, name, name markup and body. Its second argument is true when the
        // line has no channel.
        ChatSenderPresentation.Message sender = senderPresentation.Parse(
            content, channel == null);
        foreach (Sprite badge in sender.Badges)
        {
            Image badgeImage = new Image
            {
                sprite = badge,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            badgeImage.AddToClassList("chat-badge");
            identity.Add(badgeImage);
        }
        if (sender.Name.Length > 0)
        {
            string senderName = sender.Name;
            Label name = new Label(sender.NameMarkup)
            {
                tooltip = senderName
            };
            name.enableRichText = true;
            name.AddToClassList("chat-name");
            identity.Insert(0, name);
            // The profile tap is only wired when links are on, the channel is not "system", and
            // the sender differs case-insensitively from the engine's own nick.
            if (links && channel != null && channel.irc_chan != "system" &&
                !string.Equals(senderName,
                    source.GetComponent<IRC_engine>().nickName,
                    StringComparison.OrdinalIgnoreCase))
            {
                EventCallback<ClickEvent> openPlayer = e =>
                {
                    // Taps on a chat-copy label that still carries a link tag return early, so the
                    // link handler deals with them and the profile does not open.
                    Label label = e.target as Label;
                    // Taps on link-bearing body text keep their link handling.
                    if (label != null &&
                        label.ClassListContains("chat-copy") &&
                        label.text.Contains("<link="))
                    {
                        return;
                    }
                    ShowPlayer(senderName);
                    e.StopPropagation();
                };
                // On a full reactable row the row tap reacts, so only the
                // name opens the profile; elsewhere the whole row does.
                if (!compact && CanReact(entry))
                {
                    name.RegisterCallback(openPlayer);
                }
                else
                {
                    row.RegisterCallback(openPlayer);
                }
            }
        }
        // From here on, content is only the message body, without the sender prefix.
        content = sender.Body;
        if (sender.Name.Length == 0)
        {
            // System lines without a parsed sender show the channel's user_chan as their name
            // instead.
            if (channel?.irc_chan == "system")
            {
                Label server = new Label(channel.user_chan)
                {
                    enableRichText = false
                };
                server.AddToClassList("chat-name");
                identity.Add(server);
            }
        }
        // Only the exact tag "<color=red>" is replaced; other red spellings pass through
        // unchanged.
        content = content.Replace("<color=red>", "<color=#ff8b8b>");
        if (channel?.irc_chan == "system")
        {
            content = IRC_poller.LocalizeRenameLine(content);
        }
        content = ChatWebLinks.Linkify(content);
        // A line counts as a player line when it is not a system line and either the entry carries
        // a non-null Sender or Parse marks it as a player.
        bool playerLine = channel?.irc_chan != "system" &&
            (entry?.Sender != null || sender.IsPlayer);
        // Uses the cached connectionEngine when source is the connection's source, and otherwise
        // looks up the component on source.
        IRC_engine ownEngine = connectionSource == source &&
            connectionEngine != null
                ? connectionEngine : source?.GetComponent<IRC_engine>();
        string ownNick = ownEngine?.nickName;
        // A non-empty entry Sender takes precedence over the parsed name when mentions are
        // checked.
        string captureSender = !string.IsNullOrEmpty(entry?.Sender)
            ? entry.Sender : sender.Name;
        // With the && short-circuit, TryHighlight runs and rewrites content only after the
        // context, muted and CanMention checks have passed. Without a channel, the parsed Context
        // decides whether the line is public.
        bool mention = (channel != null
            ? ChatMentions.IsPublicChannel(channel)
            : ChatMentions.IsPublicFrontContext(sender.Context)) &&
            !muted &&
            ChatMentions.CanMention(captureSender, ownNick, playerLine) &&
            ChatMentions.TryHighlight(content, ownNick, out content);
        if (mention)
        {
            row.AddToClassList("chat-mention");
            // Keep the notification border independent of channel
            // or sender colours.
            row.style.borderLeftColor = StyleKeyword.Null;
        }
        // Front rows render with ItemLinkNames.Format and are tracked in frontLinkRows. History
        // rows use Apply and linkRows. UpdateLinkRows and OnLinkLanguageChanged keep the same
        // split.
        bool front = target != null && target == frontLines;
        Label body = new Label(
            ItemLinkNames.FormatEnchantSprites(
                front ? ItemLinkNames.Format(content)
                    : ItemLinkNames.Apply(content)))
        {
            enableRichText = true,
            emojiFallbackSupport = true
        };
        body.AddToClassList("chat-copy");
        // Item link rows are tracked until their names arrive;
        // fronts keep their own pool.
        TrackLinkRow(body, content, front ? frontLinkRows : linkRows);
        // Mention rows drop the player styling and are bold instead.
        body.EnableInClassList("chat-player-copy",
            playerLine && !mention);
        body.EnableInClassList("ll-font-bold", mention);
        if (links)
        {
            // Item links resolve to their own text bounds; the rect is then
            // converted to screen pixels for the linked panels.
            body.RegisterCallback<PointerUpLinkTagEvent>(e =>
            {
                // Panel coordinates grow downward, screen pixels grow upward. For example, with
                // scale 2, bounds y 100..120 and Viewport.y 1080, the source rect gets y = 1080 -
                // 240 = 840 and height 40.
                float scale = document.panelSettings.scale;
                Rect linkBounds = e.linkID.StartsWith("item")
                    ? LinkedTextBounds(body, e.linkID) : body.worldBound;
                Rect source = new Rect(
                    linkBounds.x * scale,
                    viewportInputs.Viewport.y - linkBounds.yMax * scale,
                    linkBounds.width * scale, linkBounds.height * scale);
                // tooltipAnchor stays in panel coordinates because PositionTooltip converts it
                // with WorldToLocal.
                tooltipAnchor = linkBounds;
                string linkId = e.linkID;
                if (linkId.StartsWith("item"))
                {
                    // Only item links set linkedItemSource. ResolveLinkedItemPlacement later reads
                    // it.
                    linkedItemSource = linkBounds;
                }
                // All links go through the shared hyperlink dispatcher.
                HyperlinkDispatch.Dispatch(helper, linkId, source, Vector3.zero,
                    null, (title, description) =>
                {
                    ShowTooltip(title, description);
                    // tooltipText is assigned after ShowTooltip because ShowTooltip clears it.
                    tooltipText = () =>
                        HyperlinkDispatch.ResolveTooltipText(linkId);
                }, null);
                // The flag is sticky: it is set by item or loadout links and stays set until
                // RestoreLinkedPanels. RaiseLinkedPanels does nothing while it is false.
                linkedPanelRequested = linkedPanelRequested ||
                    e.linkID.StartsWith("item") ||
                    e.linkID.StartsWith("loadout");
                RaiseLinkedPanels();
                e.StopPropagation();
            });
        }
        row.Add(body);
        if (compact)
        {
            row.Add(meta);
        }
        ItemLinkChips.Sync(body);
        // Reaction gestures, reactions and translation are only added to full rows with links on
        // and a reactable entry.
        if (!compact && links && CanReact(entry))
        {
            AddReactionGestures(row, entry);
            AddReactionRow(row, entry);
            AddTranslationRow(row, entry);
        }
        (target ?? history).Add(row);
    }

    // Record a rendered link row and watch the cache once.
    void TrackLinkRow(Label body, string source,
        Dictionary<string, List<(Label Body, string Source)>> rows)
    {
        // Only sources that yield codes are tracked. The first code subscribes the four handlers,
        // and linkNamesHooked keeps later rows from adding them again until ReleaseLinkNames runs.
        foreach (string code in ItemLinkNames.Codes(source))
        {
            if (!linkNamesHooked)
            {
                ItemLinkNames.Answered += OnLinkNameAnswered;
                ItemLinkNames.Reset += OnLinkNamesReset;
                ItemLinkNames.Dropped += OnLinkNameDropped;
                LocalizationManager.LocalizationChanged += OnLinkLanguageChanged;
                linkNamesHooked = true;
            }
            List<(Label, string)> list;
            if (!rows.TryGetValue(code, out list))
            {
                rows[code] = list = new List<(Label, string)>(1);
            }
            list.Add((body, source));
            // Only history rows enter linkRowOrder and mark the refill as dirty. Front codes are
            // asked through AskFrontLinks instead.
            if (rows == linkRows)
            {
                linkRowOrder.Add((body, code));
                linkRefillDirty = true;
            }
        }
    }

    /// <summary>
    /// An answer rewrites history rows with Apply and front rows with Format, matching how AddLine
    /// first rendered each of them.
    /// </summary>
    void OnLinkNameAnswered(string code)
    {
        UpdateLinkRows(linkRows, code, true);
        UpdateLinkRows(frontLinkRows, code, false);
    }

    static void UpdateLinkRows(
        Dictionary<string, List<(Label, string)>> rows, string code,
        bool ask)
    {
        List<(Label, string)> list;
        if (!rows.TryGetValue(code, out list))
        {
            return;
        }
        // Each label is rebuilt from its stored source, not its current text, so repeated answers
        // do not stack formatting.
        foreach ((Label label, string source) in list)
        {
            label.text = ItemLinkNames.FormatEnchantSprites(
                ask ? ItemLinkNames.Apply(source)
                    : ItemLinkNames.Format(source));
            ItemLinkChips.Sync(label);
        }
    }

    // Re-ask every front link name while the front is visible.
    internal void AskFrontLinks()
    {
        if (!FrontLinksVisible)
        {
            return;
        }
        foreach (string code in frontLinkRows.Keys)
        {
            ItemLinkNames.Ask(code);
        }
    }

    /// <summary>
    /// Only front codes are re-asked here, and only while the front is visible.
    /// </summary>
    void OnLinkNameDropped(string code)
    {
        if (FrontLinksVisible && frontLinkRows.ContainsKey(code))
        {
            ItemLinkNames.Ask(code);
        }
    }

    void OnLinkNamesReset()
    {
        // Forget the shown front so the next one is rebuilt.
        linkNamesReset = true;
        shownFront = null;
    }

    // Ask for the names of link rows that still need one, visible rows
    // first, within the free ask slots.
    internal void RefillLinkQuestions()
    {
        // With no free slots or no tracked history rows there is nothing to ask, and the dirty
        // flag is left as it is.
        int budget = ItemLinkNames.FreeSlots;
        if (budget <= 0 || linkRowOrder.Count == 0)
        {
            return;
        }
        // Skips the scan when no row was tracked since the last one and WorkVersion has not moved.
        if (!linkRefillDirty &&
            linkRefillVersion == ItemLinkNames.WorkVersion)
        {
            return;
        }
        LinkRefillScans += 1;
        refillCodes.Clear();
        Rect paneBounds = history != null && history.panel != null
            ? history.worldBound : Rect.zero;
        // Pass 0 takes rows overlapping the history pane and pass 1 takes the rest, so each row is
        // weighed once. When history is not in a panel, paneBounds is zero and every row falls to
        // pass 1. For example, with budget 3, visible A and B and hidden C and D, the passes pick
        // A, B, then C.
        for (int pass = 0; pass < 2 && refillCodes.Count < budget; pass++)
        {
            foreach ((Label label, string code) in linkRowOrder)
            {
                bool hitsVisible = paneBounds.width > 0f &&
                    label.panel != null &&
                    label.worldBound.Overlaps(paneBounds);
                if (hitsVisible != (pass == 0))
                {
                    continue;
                }
                if (!refillCodes.Contains(code) &&
                    ItemLinkNames.NeedsQuestion(code))
                {
                    refillCodes.Add(code);
                    // The break only leaves the inner loop; the outer loop condition then stops
                    // the second pass.
                    if (refillCodes.Count >= budget)
                    {
                        break;
                    }
                }
            }
        }
        // Codes are asked in reverse order of selection, so in the example above C is asked first
        // and A last.
        for (int i = refillCodes.Count - 1; i >= 0; i--)
        {
            ItemLinkNames.Ask(refillCodes[i]);
        }
        // A pass that spent the whole budget may have left codes unasked,
        // so it stays dirty for the next poll.
        linkRefillVersion = ItemLinkNames.WorkVersion;
        linkRefillDirty = refillCodes.Count >= budget;
    }

    /// <summary>
    /// Unsubscribes only when hooked. Tracked rows are kept, and the next tracked code subscribes
    /// again.
    /// </summary>
    internal void ReleaseLinkNames()
    {
        if (!linkNamesHooked)
        {
            return;
        }
        ItemLinkNames.Answered -= OnLinkNameAnswered;
        ItemLinkNames.Reset -= OnLinkNamesReset;
        ItemLinkNames.Dropped -= OnLinkNameDropped;
        LocalizationManager.LocalizationChanged -= OnLinkLanguageChanged;
        linkNamesHooked = false;
    }

    void OnLinkLanguageChanged()
    {
        // Both panes reapply their own Apply/Format and re-sync chips.
        foreach (List<(Label, string)> list in linkRows.Values)
        {
            foreach ((Label label, string source) in list)
            {
                label.text = ItemLinkNames.FormatEnchantSprites(
                    ItemLinkNames.Apply(source));
                ItemLinkChips.Sync(label);
            }
        }
        foreach (List<(Label, string)> list in frontLinkRows.Values)
        {
            foreach ((Label label, string source) in list)
            {
                label.text = ItemLinkNames.FormatEnchantSprites(
                    ItemLinkNames.Format(source));
                ItemLinkChips.Sync(label);
            }
        }
    }

    /// <summary>
    /// point is compared with world-space line boxes, so it must be in world coordinates.
    /// </summary>
    static bool TapHitsLink(Label label, Vector2 point)
    {
        var paragraphLines = LinkLineBounds(label);
        if (paragraphLines != null)
        {
            // Any line box of any link counts as a hit, whatever its id.
            return paragraphLines.Any(line => line.Bounds.Contains(point));
        }
        // Without link geometry a tag-bearing label counts as a hit.
        return label.text.Contains("<link=");
    }

    /// The link's own bounds: the union of its line boxes on the label,
    /// or the label's bounds when no geometry is available.
    static Rect LinkedTextBounds(Label label, string linkId)
    {
        // Paragraph holds the link's index from LinkLineBounds. The boxes of the first link whose
        // id matches are unioned, so a later link with the same id is ignored. For example, boxes
        // x 200..300, y 10..30 and x 0..80, y 30..50 give x 0..300, y 10..50.
        List<(string Id, int Paragraph, Rect Bounds)> lines =
            LinkLineBounds(label);
        int first = lines?.FindIndex(line => line.Id == linkId) ?? -1;
        if (first < 0)
        {
            return label.worldBound;
        }
        Rect linked = lines[first].Bounds;
        foreach ((string Id, int Paragraph, Rect Bounds) line in lines.Where(
            line => line.Paragraph == lines[first].Paragraph))
        {
            linked = Rect.MinMaxRect(
                Mathf.Min(linked.xMin, line.Bounds.xMin),
                Mathf.Min(linked.yMin, line.Bounds.yMin),
                Mathf.Max(linked.xMax, line.Bounds.xMax),
                Mathf.Max(linked.yMax, line.Bounds.yMax));
        }
        return linked;
    }

    static List<(string Id, int Paragraph, Rect Bounds)> LinkLineBounds(
        Label label)
    {
        // Reads UI Toolkit's non-public text handle through reflection. When the handle or its
        // textInfo is unavailable, it returns null, and callers fall back to label bounds or the
        // link-tag check.
        const System.Reflection.BindingFlags Everything =
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance;
        System.Reflection.PropertyInfo handleProperty =
            typeof(TextElement).GetProperty("uitkTextHandle", Everything);
        object handle = handleProperty?.GetValue(label);
        if (handle == null)
        {
            return null;
        }
        // The mesh method is called, when it exists, before textInfo is read from the handle's
        // base type.
        handle.GetType().GetMethod("AddToPermanentCacheAndGenerateMesh",
            Everything)?.Invoke(handle, null);
        object textInfo = handle.GetType().BaseType.GetProperty(
            "textInfo", Everything)?.GetValue(handle);
        if (textInfo == null)
        {
            return null;
        }
        object Field(object value, string name)
        {
            return value.GetType().GetField(name, Everything)
                .GetValue(value);
        }
        Array links = (Array)Field(textInfo, "linkInfo");
        Array characters = (Array)Field(textInfo, "textElementInfo");
        // Character corners are divided by pixelsPerPoint to turn them into element points.
        float pixelsPerPoint = (float)handle.GetType().GetMethod(
            "GetPixelsPerPoint", Everything).Invoke(handle, null);
        var lines = new List<(string Id, int Paragraph, Rect Bounds)>();
        for (int index = 0; index < (int)Field(textInfo, "linkCount");
            index++)
        {
            object link = links.GetValue(index);
            string id = ((string)link.GetType().GetMethod("GetLinkId",
                Everything).Invoke(link, null));
            int first = (int)Field(link, "linkTextfirstCharacterIndex");
            int count = (int)Field(link, "linkTextLength");
            // One box per text line the link spans.
            int currentLine = -1;
            for (int characterIndex = first;
                characterIndex < first + count; characterIndex++)
            {
                object character = characters.GetValue(characterIndex);
                Vector3 bottomLeft =
                    (Vector3)Field(character, "bottomLeft");
                Vector3 topRight = (Vector3)Field(character, "topRight");
                if (topRight.x <= bottomLeft.x || topRight.y <= bottomLeft.y)
                {
                    continue; // whitespace
                }
                // Text y grows upward from the bottom, element y downward. For example, with
                // content height 40, pixelsPerPoint 2 and glyph y 20..36, the local y runs from 40
                // - 18 = 22 to 40 - 10 = 30.
                Rect local = Rect.MinMaxRect(
                    bottomLeft.x / pixelsPerPoint,
                    label.contentRect.height - topRight.y / pixelsPerPoint,
                    topRight.x / pixelsPerPoint,
                    label.contentRect.height - bottomLeft.y / pixelsPerPoint)
                    ;
                // Offsetting by contentRect.position accounts for padding before the rect is
                // converted to world space.
                local.position += label.contentRect.position;
                Rect world = label.LocalToWorld(local);
                int lineNumber = (int)Field(character, "lineNumber");
                // A change of lineNumber starts a new box for the same link; otherwise the glyph
                // widens the last box. The loop index is stored as Paragraph.
                if (lineNumber != currentLine)
                {
                    lines.Add((id, index, world));
                    currentLine = lineNumber;
                    continue;
                }
                Rect joined = lines[lines.Count - 1].Bounds;
                lines[lines.Count - 1] = (id, index, Rect.MinMaxRect(
                    Mathf.Min(joined.xMin, world.xMin),
                    Mathf.Min(joined.yMin, world.yMin),
                    Mathf.Max(joined.xMax, world.xMax),
                    Mathf.Max(joined.yMax, world.yMax)));
            }
        }
        return lines;
    }

    /// <summary>
    /// Marks the tooltip shown and clears tooltipText, which the dispatch callback sets again right
    /// after this call.
    /// </summary>
    void ShowTooltip(string title, string description)
    {
        tooltipShown = true;
        tooltipText = null;
        root.Q<Label>("chat-tooltip-title").text = title;
        root.Q<Label>("chat-tooltip-copy").text = description;
        root.Q("chat-tooltip-overlay").style.display = DisplayStyle.Flex;
        // The panel's flex layout settles after this frame's click dispatch,
        // so the tooltip is placed once its own width is known.
        root.Q("chat-tooltip-overlay").schedule.Execute(PositionTooltip);
    }

    void PositionTooltip()
    {
        // A HideTooltip before the scheduled run leaves the tooltip unplaced.
        if (!tooltipShown)
        {
            return;
        }
        VisualElement overlay = root.Q("chat-tooltip-overlay");
        VisualElement tooltip = root.Q(null, "chat-tooltip");
        // Anchor to the clicked item's left edge, above the item when it
        // fits, else below; both edges clamped into the chat panel's body
        Vector2 above = overlay.WorldToLocal(new Vector2(
            tooltipAnchor.xMin, tooltipAnchor.yMax));
        Vector2 below = overlay.WorldToLocal(new Vector2(tooltipAnchor.xMin,
            tooltipAnchor.yMin));
        float margin = window.resolvedStyle.paddingLeft;
        float top = overlay.WorldToLocal(new Vector2(0, root
            .Q(null, "chat-header").worldBound.yMax)).y + margin;
        float bottom = overlay.WorldToLocal(new Vector2(0, root
            .Q(null, "chat-compose").worldBound.yMin)).y - margin;
        float height = tooltip.layout.height;
        // The top is tried first at the anchor's yMax plus margin. If the bottom would pass the
        // compose edge, it ends margin before yMin. For example, anchor 300..320, margin 8, height
        // 100 and bottom 400 give 328, which overflows, so the top becomes 192.
        float y = above.y + margin;
        if (y + height > bottom)
        {
            y = below.y - height - margin;
        }
        // The Max guard keeps the clamp range valid. A tooltip wider than the overlay is pinned at
        // margin.
        tooltip.style.left = Mathf.Clamp(above.x, margin,
            Mathf.Max(margin, overlay.layout.width -
                tooltip.layout.width - margin));
        tooltip.style.top = Mathf.Clamp(y, top, Mathf.Max(top, bottom - height));
    }

    void HideTooltip()
    {
        tooltipShown = false;
        tooltipText = null;
        root.Q("chat-tooltip-overlay").style.display = DisplayStyle.None;
    }

    // Tell the driver a linked Item panel or viewer has claimed an order this
    // controller must reconsider on the next update (a UI Toolkit click changes
    // nothing the driver's comparisons watch).
    public void RequestLinkedPanelsOnTop()
    {
        // The flag makes the next RaiseLinkedPanels run its raise instead of returning early.
        linkedPanelRequested = true;
    }

    void RaiseLinkedPanels()
    {
        if (!linkedPanelRequested)
        {
            return;
        }
        // The placement is cached as a delegate to ResolveLinkedItemPlacement, so each call reads
        // the current linkedItemSource. Its Value is only reached when HasValue was checked here.
        if (linkedItemSource.HasValue && ItemDescriptionBridge.ChatPreviewOpen)
        {
            ItemDescriptionBridge.FollowPreview(
                ItemDescriptionBridge.Standalone,
                linkedItemPlacement ?? (linkedItemPlacement =
                    ResolveLinkedItemPlacement),
                false);
        }
        // Linked panels go one above this chat panel. For example, a chat sortingOrder of 5 raises
        // them to 6.
        float order = document.panelSettings.sortingOrder + 1f;
        LinkedSortWrites += ItemsUiHost.RaisePreviewDocuments(order);
        UIDocument viewerDocument = BuildViewerController.ShownDocument;
        PanelSettings viewer = viewerDocument != null &&
            viewerDocument != document
                ? viewerDocument.panelSettings : null;
        // When the shown viewer changes, the old viewer's order is restored before the new one's
        // original order is remembered. A viewer that shares this document is never raised.
        if (viewer != raisedViewer)
        {
            RestoreViewerOrder();
            if (viewer != null)
            {
                raisedViewer = viewer;
                raisedViewerOrder = viewer.sortingOrder;
            }
        }
        if (raisedViewer != null && raisedViewer.sortingOrder < order)
        {
            // Only write the order when it actually has to change.
            LinkedSortWrites += 1;
            raisedViewer.sortingOrder = order;
        }
    }

    void RestoreViewerOrder()
    {
        // raisedViewerOrder is the order captured when this viewer was first raised, so restoring
        // it undoes every later raise.
        if (raisedViewer != null)
        {
            raisedViewer.sortingOrder = raisedViewerOrder;
        }
        raisedViewer = null;
    }

    ItemDescriptionBridge.PreviewPlacement ResolveLinkedItemPlacement()
    {
        // Uses the same flip to screen pixels as the link tap handler, for both the link source
        // and the chat window bounds.
        float scale = document.panelSettings.scale;
        Rect ToPixels(Rect bounds) => new Rect(
            bounds.x * scale,
            viewportInputs.Viewport.y - bounds.yMax * scale,
            bounds.width * scale, bounds.height * scale);
        return new ItemDescriptionBridge.PreviewPlacement
        {
            Source = ToPixels(linkedItemSource.Value),
            Anchor = ToPixels(window.worldBound),
            Safe = viewportInputs.Safe,
            Viewport = viewportInputs.Viewport
        };
    }

    /// <summary>
    /// The player preview is only cancelled when helper and PlayerGeneral exist. Hiding and order
    /// restoring happen either way.
    /// </summary>
    void CloseLinkedItem()
    {
        if (helper != null && helper.PlayerGeneral != null)
        {
            helper.PlayerGeneral.CancelItemLinkPreview();
        }
        ItemDescriptionBridge.HideChatPreview();
        RestoreLinkedPanels();
    }

    void RestoreLinkedPanels()
    {
        // Clearing the request and linkedItemSource keeps RaiseLinkedPanels idle until another
        // item or loadout link, or RequestLinkedPanelsOnTop, sets the flag again.
        ItemsUiHost.EndPreviewRaise();
        RestoreViewerOrder();
        linkedPanelRequested = false;
        linkedItemSource = null;
    }
}
