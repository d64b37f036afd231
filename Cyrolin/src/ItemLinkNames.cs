using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Assets.SimpleLocalization;

public static class ItemLinkNames
{
    // Fallback label for a link whose item is not known yet.
    public const string SENT_TEXT = "Item Link";

    // A failed question holds off the next one on a growing delay, in case the server was
    // mid-reboot. No matter how many links are pending, exactly one question is in the air.
    const float FIRST_RETRY_SECONDS = 1f;
    const float MAX_RETRY_SECONDS = 30f;
    // A question still unanswered after this long was dropped mid-flight; ask again.
    const float REPLY_TIMEOUT_SECONDS = 10f;

    // The unsent queue is bounded. Past the cap, the oldest is forgotten.
    const int MAX_PENDING = 32;
    // How many resolved codes are remembered, oldest forgotten first.
    const int MAX_KNOWN = 1000;
    // A code the server reported as gone is asked afresh after this.
    const float GONE_SECONDS = 5 * 60f;

    internal const string CHIP_OPEN = "<mark=#04111CE0>";
    internal const string CHIP_CLOSE = "</mark>";
    internal const string LINK_OPEN = "<nobr>";
    internal const string LINK_CLOSE = "</nobr>";
    internal const string BRACKET_OPEN = "<b>[</b>";
    internal const string BRACKET_CLOSE = "<b>]</b>";
    internal const char GLUE = '\u00A0';
    internal const string LINK_GAP = "<space=0.42em>\u200B";

    // One question is in the air at a time.
    static string inFlight;
    static float inFlightSince, retryAt;

    const string BuildLinkText = "<color=#4FC3F7>🔗 View Build</color></link>";
    internal const string EnchantFallbackMark = "✦";
    internal const string EnchantFallbackSpriteTag = "<sprite name=\"inventory_pilot_enchant\">";

    // Fires whenever a code is stored.
    public static event Action<string> Answered;
    // The server refused a code, a reply timed out, or a gone code's wait ran out.
    public static event Action<string> Dropped;
    // Everything forgotten. The codes are per session, so a second character would be handed a
    // dead code under an identical "<item>" - which a chat bubble already holding that code
    // substitutes the wrong item into.
    public static event Action Reset;

    /// <summary>
    /// PendingEpoch counts ClearPending calls. WorkVersion also rises whenever a wanted code is
    /// dropped without an answer.
    /// </summary>
    public static int PendingEpoch { get; private set; }
    public static int WorkVersion { get; private set; }

    // --- DISPLAY -------------------------------------------------------------------------------

    public static string Apply(string text)
    {
        return Format(text, Display, true);
    }

    public static string Format(string text)
    {
        return Format(text, Shown, true);
    }

    public static string ApplyPlain(string text)
    {
        return Format(text, DisplayPlain, false);
    }

    public static string FormatPlain(string text)
    {
        return Format(text, ShownPlain, false);
    }

    /// <summary>
    /// Rewrites each item link in the text. Inside &lt;noparse&gt; the text stays literal, except
    /// that item links found there are lifted out so they still render. An unclosed &lt;noparse&gt;
    /// runs to the end of the text.
    /// </summary>
    static string Format(string text, Func<string, string> display, bool chip)
    {
        // Text with no link tag, null included, is returned unchanged.
        if (string.IsNullOrEmpty(text) || text.IndexOf("<link=", StringComparison.Ordinal) < 0)
            return text;
        // Build links are localized even when no item link follows, which is why this runs before
        // the itemref check.
        text = LocalizeBuildLinks(text);
        if (text.IndexOf("itemref@", StringComparison.Ordinal) < 0)
            return text;
        if (text.IndexOf("<noparse>", StringComparison.Ordinal) < 0)
            return Rewrite(text, display, chip);
        StringBuilder output = new StringBuilder(text.Length + MAX_PENDING);
        for (int cursor = 0; cursor < text.Length;)
        {
            int open = text.IndexOf("<noparse>", cursor, StringComparison.Ordinal);
            if (open < 0)
            {
                output.Append(Rewrite(text.Substring(cursor), display, chip));
                break;
            }
            output.Append(Rewrite(text.Substring(cursor, open - cursor), display, chip));
            int start = open + "<noparse>".Length;
            int close = text.IndexOf("</noparse>", start, StringComparison.Ordinal);
            string raw = text.Substring(start, (close < 0 ? text.Length : close) - start);
            int last = 0;
            foreach (Match link in Link.Matches(raw))
            {
                // Each literal run gets its own <noparse> pair. "<noparse>a [link] b</noparse>"
                // becomes "<noparse>a </noparse>" + the rewritten link + "<noparse> b</noparse>".
                if (link.Index > last) output.Append("<noparse>").Append(raw, last, link.Index - last).Append("</noparse>");
                output.Append(Rewrite(link.Value, display, chip));
                last = link.Index + link.Length;
            }
            if (last < raw.Length) output.Append("<noparse>").Append(raw, last, raw.Length - last).Append("</noparse>");
            cursor = close < 0 ? text.Length : close + "</noparse>".Length;
        }
        return output.ToString();
    }

    // A server without the feature simply never answers, which would be a queue of questions
    // that never clears.
    public static bool ServerNames {
        get {
            var p = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
            return p != null && p.FeatureOn("item_link_names_v1");
        }
    }

    public static bool ServerMarks {
        get {
            var p = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
            return p != null && p.FeatureOn("item_link_marks_v1");
        }
    }

    public static IEnumerable<string> Codes(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf("itemref@", StringComparison.Ordinal) < 0)
            yield break;
        foreach (Match match in Link.Matches(text))
            yield return match.Groups["code"].Value;
    }

    public static string LocalizeBuildLinks(string text)
    {
        if (text.IndexOf(BuildLinkText, StringComparison.Ordinal) < 0) return text;
        return text.Replace(BuildLinkText, "<color=#4FC3F7>🔗 " + ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.build_link", "View Build").Replace("<", "") + "</color></link>");
    }

    public static string Rewrite(string text, Func<string, string> display, bool chip = false)
    {
        int lastEnd = -1;
        // Regex.Replace calls the evaluator in match order, so lastEnd is the end of the previous
        // link. Two links that touch get LINK_GAP between them so their chips do not run together.
        return Link.Replace(text, match => {
            string code = match.Groups["code"].Value;
            string label = null;
            // A failing lookup leaves label null, so the link falls back to the generic label
            // instead of being lost.
            try { label = display(code); } catch (Exception err) { Debug.LogWarning("[WARNING][ItemLinkNames][Rewrite] " + err.Message); }
            if (!chip) return "[<link=\"itemref@" + code + "\">" + (string.IsNullOrEmpty(label) ? Generic() : label) + "</link>]";
            bool adjacent = match.Index == lastEnd;
            lastEnd = match.Index + match.Length;
            return (adjacent ? LINK_GAP : string.Empty) + "<link=\"itemref@" + code + "\">" +
                (string.IsNullOrEmpty(label) ? "<nobr><b>[</b>" + NoBreak(Generic()) + "<b>]</b></nobr>" : label) + "</link>";
        });
    }

    static string Generic()
    {
        // '<' is stripped from localized text so a translation cannot open a rich-text tag inside
        // the link.
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.itemlink.generic", SENT_TEXT).Replace("<", "");
    }
    static string NoBreak(string text)
    {
        // Spaces become non-breaking so the name wraps as one unit inside the chip.
        return string.IsNullOrEmpty(text) ? text : text.Replace(' ', GLUE);
    }

    internal static string Display(string code)
    {
        if (Unknown(code)) Want(code);
        return Shown(code);
    }
    static string DisplayPlain(string code)
    {
        if (Unknown(code)) Want(code);
        return ShownPlain(code);
    }

    static string Shown(string code) { return Shown(code, true); }
    static string ShownPlain(string code) { return Shown(code, false); }

    static string Shown(string code, bool chip)
    {
        Entry entry;
        // ItemId 0 is a code the server reported as gone. Both that and a missing entry give null,
        // which Rewrite shows as the generic label.
        if (!Known.TryGetValue(code, out entry) || entry.ItemId <= 0) return null;
        string displayName = ItemName(entry.ItemId);
        if (displayName == null) return null;
        char plusGlue = chip ? GLUE : ' ';
        if (chip) displayName = NoBreak(displayName);
        if (entry.Upgrade > 0) displayName += plusGlue + "+" + entry.Upgrade;
        if (chip && entry.Marks)
        {
            displayName += MarkText(entry);
        }
        else
        {
            string enchantMark = EnchantMark(entry.Enchants);
            if (enchantMark.Length > 0) displayName += plusGlue + (chip ? NoBreak(enchantMark) : enchantMark);
        }
        if (!chip) return entry.Color + displayName + "</color>";
        // EnchantMarkInItemLink expects exactly this layout, including the space or GLUE before a
        // trailing ✦. Changing it stops FormatEnchantSprites from swapping in the sprite.
        return LINK_OPEN + entry.Color + BRACKET_OPEN + displayName + "<b>]</b></color></nobr>";
    }

    static string MarkText(Entry entry)
    {
        var text = new StringBuilder(48);
        if (entry.Mods > 0) text.Append(GLUE).Append(Sprite("items_augment_pip")).Append(entry.Mods);
        if (entry.Enchants > 0)
        {
            string enchantName = EnchantName(entry.Enchants);
            text.Append(GLUE).Append(enchantName != null ? NoBreak(enchantName) : Sprite("inventory_pilot_enchant"));
        }
        else if (entry.Enchants < 0)
            text.Append(GLUE).Append(Sprite("inventory_pilot_corrupt"));
        if (entry.TemperHits > 0) text.Append(GLUE).Append(Sprite("inventory_pilot_anvil"));
        if (entry.SmithLocked) text.Append(GLUE).Append(Sprite("items_corruption_rune"));
        if (entry.Quality > 0) text.Append(GLUE).Append(QualityText(entry.Quality));
        return text.ToString();
    }

    internal static string Sprite(string atlasName)
    {
        return "<sprite name=\"" + atlasName + "\">";
    }

    internal static string QualityText(int quality)
    {
        return "<color=#" + ColorUtility.ToHtmlStringRGB(ArmoryColorHelper.GetItemQualityColor(quality)) + ">Q" + quality + "</color>";
    }

    internal static string ItemName(int itemId)
    {
        string key = "item.name." + itemId;
        string localized = ArmoryLocalizationHelper.LocalizeWithFallback(key, null);
        // When the current language has no name, the raw English entry is used instead.
        if (string.IsNullOrWhiteSpace(localized) && LocalizationManager.Dictionary.TryGetValue("English", out var english) && english.TryGetValue(key, out var raw))
            localized = LocalizationManager.sanitizeString(raw);
        return string.IsNullOrWhiteSpace(localized) ? null : localized.Replace("<", "");
    }

    internal static string FormatEnchantSprites(string text)
    {
        // Only the fallback enchant mark inside an item link is turned into its sprite; ordinary
        // prose that happens to contain the same glyph is left alone.
        if (string.IsNullOrEmpty(text) || text.IndexOf("✦", StringComparison.Ordinal) < 0 || text.IndexOf("itemref@", StringComparison.Ordinal) < 0) return text;
        return EnchantMarkInItemLink.Replace(text, "$1" + EnchantFallbackSpriteTag + "$2");
    }

    internal static string EnchantName(int enchants)
    {
        if (enchants <= 0) return null;
        enchant e = ObjectHelper.Current != null && ObjectHelper.Current.enchantsDB != null ?
            ObjectHelper.Current.enchantsDB.FetchEnchantBase(enchants) : null;
        if (e == null || e.IDs == null || e.IDs.Count == 0) return null;
        // Only the text before the first ':' of the enchant description is kept as the name.
        string name = ArmoryLocalizationHelper.LocalizeWithFallback(PotionPercentHeal.EnchantDescKey(e.IDs[0]), string.Empty)
            .Split(':')[0].Trim().Replace("<", "");
        return name.Length == 0 ? null : "(" + name + ")";
    }

    internal static string EnchantMark(int enchants)
    {
        if (enchants == 0) return string.Empty;
        if (enchants < 0) return "†";
        return EnchantName(enchants) ?? "✦";
    }

    public static int FreeSlots { get { return MAX_PENDING - Pending.Count; } }
    public static int PendingCount { get { return Pending.Count; } }

    public static bool NeedsQuestion(string code)
    {
        return code != inFlight && !PendingNodes.ContainsKey(code) && Unknown(code);
    }

    static bool Unknown(string code)
    {
        Entry entry;
        // A gone code can be asked again GONE_SECONDS after it was stored. For example, a code
        // stored at 100s is askable again from 400s.
        return !Known.TryGetValue(code, out entry) || (entry.ItemId == 0 && Now - entry.GoneAt >= GONE_SECONDS);
    }

    // Test clock. Game code reads Unity's unscaled clock, which a test harness cannot advance
    // without a running game.
    internal static Func<float> ClockForChecks = null;
    static float Now { get { return ClockForChecks == null ? Time.unscaledTime : ClockForChecks(); } }

    // Where the question goes. CmdRequestItemLinkName needs a connected player, which is
    // unavailable in a test harness that still has to exercise the whole queue.
    internal static Action<string> SendQuestionForChecks = null;

    // Ask only about codes not already known, queued or in the air. A code already queued keeps
    // its place.
    public static void Ask(string code)
    {
        if (NeedsQuestion(code)) Want(code);
    }

    static void Want(string code)
    {
        if (code == inFlight || PendingNodes.ContainsKey(code)) return;
        // Oldest out when full.
        if (Pending.Count >= MAX_PENDING)
        {
            // Dropping the oldest bumps WorkVersion so watchers see that a wanted code will not be
            // asked.
            PendingNodes.Remove(Pending.First.Value);
            Pending.RemoveFirst();
            WorkVersion++;
        }
        // The node is kept so Store can take an answered code out of the queue without a search.
        PendingNodes[code] = Pending.AddLast(code);
    }

    public static void ClearPending()
    {
        // The in-flight question is left alone. Only the queue is emptied.
        PendingEpoch++;
        WorkVersion++;
        Pending.Clear();
        PendingNodes.Clear();
    }

    public static void Remember(string code, int itemId, string color, int upgrade = 0, int enchants = 0) { Store(code, itemId, color, upgrade, enchants); }
    public static void RememberItem(string code, InventoryItem item, string color)
    {
        if (item == null) return;
        Store(code, item.itemID, color, item.itemUpgrade, item.enchants,
            InventoryTilePresentation.ModCount(item), InventoryTilePresentation.TemperHits(item), SmithingRules.IsLocked(item.meta_data), item.quality, ServerMarks);
    }

    // Call every frame. Sends the next code once the previous one is answered, times out a lost
    // reply, and waits out a refusal before asking again.
    public static void Pump()
    {
        if (Now >= goneCheckAt) ExpireGone();

        if (inFlight != null && Now - inFlightSince > REPLY_TIMEOUT_SECONDS)
            Busy(inFlight);

        // Nothing is sent while a reply is awaited, while the queue is empty, or until the backoff
        // has run out.
        if (inFlight != null || Pending.Count == 0 || Now < retryAt) return;

        // A test that installs a send path does not need the network; checking the flag there
        // would make the queue untestable.
        PlayerGeneral player = SendQuestionForChecks == null ? ObjectHelper.LocalPlayerComponent<PlayerGeneral>() : null;
        // Without the feature the queue is kept, not cleared, and simply waits.
        if (SendQuestionForChecks == null && (player == null || !player.FeatureOn("item_link_names_v1"))) return;

        // The kind of question is chosen per send, so a server that gains the marks flag gets
        // marks questions from then on.
        bool marks = player != null && player.FeatureOn("item_link_marks_v1");
        // The newest wanted code is asked first, while the oldest are the ones dropped when the
        // queue is full.
        string code = Pending.Last.Value;
        Pending.RemoveLast();
        PendingNodes.Remove(code);
        inFlight = code;
        inFlightSince = Now;
        if (SendQuestionForChecks != null) SendQuestionForChecks(code);
        else if (marks) player.CmdRequestItemLinkMarks(code);
        else player.CmdRequestItemLinkName(code);
    }

    // Wired to the ItemLinkName reply. itemId < 0 is the server refusing to be asked at all.
    // That is not an answer about the item, so it is reported as dropped rather than stored in
    // Known as unknown.
    public static void OnAnswer(string code, int itemId, string color, int upgrade, int enchants)
    {
        if (code == null) return;
        // A refusal is handled even when the code is not the one in flight; Busy then leaves
        // inFlight as it is.
        if (itemId < 0) { Busy(code); return; }
        if (code == inFlight) inFlight = null;
        // Any real answer resets the backoff to FIRST_RETRY_SECONDS.
        retryDelay = FIRST_RETRY_SECONDS;
        Store(code, itemId, color, upgrade, enchants);
    }

    public static void OnMarksAnswer(string code, int itemId, string color, int upgrade, int mods, int enchants,
        int temperHits, bool smithLocked, int quality)
    {
        if (code == null) return;
        if (itemId < 0) { Busy(code); return; }
        if (code == inFlight) inFlight = null;
        retryDelay = FIRST_RETRY_SECONDS;
        Store(code, itemId, color, upgrade, enchants, mods, temperHits, smithLocked, quality, true);
    }

    // New character: the codes are per session and the names in them belong to this account,
    // so remembering another character's items would misname the next one's.
    public static void Forget()
    {
        Known.Clear();
        KnownOrder.Clear();
        ClearPending();
        // Clearing inFlight lets the next Pump send at once, and any late reply to the old
        // question is stored under the empty cache.
        inFlight = null;
        retryAt = 0f;
        retryDelay = FIRST_RETRY_SECONDS;
        goneCheckAt = float.PositiveInfinity;
        goneCheckedAt = float.NegativeInfinity;
        if (Reset != null) Reset();
    }

    // A refused or timed-out question holds off the next one for a growing delay, capped at
    // MAX_RETRY_SECONDS, in case the server was mid-reboot.
    static void Busy(string code)
    {
        if (code == inFlight) inFlight = null;
        WorkVersion++;
        // The delay doubles on each failure: 1, 2, 4, 8, 16 seconds, then 30 for every further
        // failure until an answer resets it.
        retryAt = Now + retryDelay;
        retryDelay = Mathf.Min(MAX_RETRY_SECONDS, retryDelay * 2f);
        if (Dropped != null) Dropped(code);
    }

    // Reports the gone codes whose wait has run out, in one pass over Known once the earliest is
    // due, instead of Pump walking them every frame.
    static void ExpireGone()
    {
        // Using previous, each gone code is reported exactly once: only when its expiry falls
        // after the last check and at or before now. goneCheckAt becomes the earliest expiry still
        // ahead, or infinity if there is none.
        float previous = goneCheckedAt;
        goneCheckedAt = Now;
        goneCheckAt = float.PositiveInfinity;
        expired.Clear();
        foreach (var pair in Known)
        {
            if (pair.Value.ItemId != 0) continue;
            float expiresAt = pair.Value.GoneAt + GONE_SECONDS;
            if (expiresAt > Now) goneCheckAt = Mathf.Min(goneCheckAt, expiresAt);
            else if (expiresAt > previous) expired.Add(pair.Key);
        }
        if (expired.Count == 0) return;
        WorkVersion++;
        foreach (string code in expired)
            if (Dropped != null) Dropped(code);
    }

    static void Store(string code, int itemId, string color, int upgrade, int enchants)
    {
        Store(code, itemId, color, upgrade, enchants, 0, 0, false, 0, false);
    }

    static void Store(string code, int itemId, string color, int upgrade, int enchants, int mods, int temperHits, bool smithLocked, int quality, bool marks)
    {
        if (!Known.ContainsKey(code))
        {
            // Storing a known code again keeps its original place, so eviction follows first
            // store, not latest answer.
            if (KnownOrder.Count >= MAX_KNOWN) Known.Remove(KnownOrder.Dequeue());
            KnownOrder.Enqueue(code);
        }
        // GoneAt is stamped on every store but only read when ItemId is 0. A null colour falls
        // back to white.
        Known[code] = new Entry { ItemId = itemId, Upgrade = upgrade, Enchants = enchants, Mods = mods, TemperHits = temperHits,
            SmithLocked = smithLocked, Quality = quality, Marks = marks, Color = color ?? "<color=white>", GoneAt = Now };
        if (itemId == 0) goneCheckAt = Mathf.Min(goneCheckAt, Now + GONE_SECONDS);
        LinkedListNode<string> queuedNode;
        // A code answered while still queued, for example through Remember, leaves the queue so it
        // is never asked.
        if (PendingNodes.TryGetValue(code, out queuedNode))
        {
            Pending.Remove(queuedNode);
            PendingNodes.Remove(code);
        }
        if (Answered != null) Answered(code);
    }

    // Detects an item link code in text. The codes are 8 alphanumeric characters.
    static readonly Regex Link = new Regex(
        "\\[<link=\"itemref@(?<code>[A-Za-z0-9]{8})\">" +
        "(?:<color=[#0-9A-Za-z]{1,10}>[^<>]{1,64}</color>|[^<>]{1,64})" +
        "</link>\\]",
        RegexOptions.Compiled);

    // Bounded by MAX_KNOWN, oldest forgotten first.
    static readonly Dictionary<string, Entry> Known = new Dictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// Holds each key of Known exactly once, in first-store order.
    /// </summary>
    static readonly Queue<string> KnownOrder = new Queue<string>();
    struct Entry { public int ItemId; public int Upgrade; public int Enchants; public int Mods; public int TemperHits; public int Quality; public bool SmithLocked; public bool Marks; public string Color; public float GoneAt; }

    static readonly LinkedList<string> Pending = new LinkedList<string>();
    static readonly Dictionary<string, LinkedListNode<string>> PendingNodes = new Dictionary<string, LinkedListNode<string>>(StringComparer.Ordinal);
    static float retryDelay = FIRST_RETRY_SECONDS;
    static float goneCheckAt = float.PositiveInfinity;
    static float goneCheckedAt = float.NegativeInfinity;
    static readonly List<string> expired = new List<string>();

    static readonly Regex EnchantMarkInItemLink = new Regex("(<link=\"itemref@[A-Za-z0-9]{8}\">(?:<nobr>)?<color=[#0-9A-Za-z]{1,10}>(?:<b>\\[</b>)?[^<>]+[ \\u00A0])✦((?:<b>\\]</b>)?</color>(?:</nobr>)?</link>)", RegexOptions.Compiled);
}
