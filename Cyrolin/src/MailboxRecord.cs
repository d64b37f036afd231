/*
 * Serializable records for mail: an outgoing send request, inbox headers, a full mail body with
 * its attachments, and a reply record carrying status code, counts, pages and the mails
 * themselves. MailboxItem turns a stored attachment into an InventoryItem, reading its rune list
 * and elemental value from strings.
 */
using System;

[Serializable]
public sealed class MailboxSend
{
    public string receiver;
    public string subject;
    public string body;
    public int gold;
    public int[] items;
    public long reply_to;
}

[Serializable]
public sealed class MailboxHeader
{
    public long id;
    public long created;
    public long expires;
    public string source;
    public string sender_name;
    public string subject;
    public string state;
    public int gold;
    public int items;
}

[Serializable]
public sealed class MailboxItem
{
    public int itemID;
    public int uniqueItemID;
    public int durability;
    public int plus;
    public int enchant;
    public int corruption;
    public string flag;
    public string mods;
    public string elemental;
    public string metadata;

    /// <summary>
    /// Runes come from mods split on '-', keeping only nonzero integers, so "12-0-7" gives 12 and
    /// 7; summon items keep no runes. An elemental value that does not parse becomes 0. The last
    /// argument is metadata (null becomes empty) unless the item is a summon with no metadata, in
    /// which case the raw mods string is passed instead.
    /// </summary>
    public InventoryItem Build(Item definition)
    {
        var runes = new System.Collections.Generic.List<int>();
        bool summon = definition != null && definition.useAs == Item.UseAs.Summon;
        if (!summon && !string.IsNullOrEmpty(mods))
        {
            foreach (var part in mods.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int rune;
                if (int.TryParse(part, out rune) && rune != 0) runes.Add(rune);
            }
        }
        int elementalValue;
        int.TryParse(elemental, out elementalValue);
        return new InventoryItem(itemID, uniqueItemID, runes, plus, durability,
            enchant, corruption, elementalValue,
            !string.IsNullOrEmpty(metadata) || !summon ? metadata ?? string.Empty : mods);
    }
}

[Serializable]
public sealed class MailboxBody
{
    public long id;
    public long created;
    public long expires;
    public string source;
    public string sender_name;
    public string subject;
    public string body;
    public string state;
    public int gold;
    public int checking;
    public int preview;
    public MailboxItem[] items;
    public MailboxItem[] review_items;

    /// <summary>
    /// True when there is gold, at least one item, or a positive checking count while preview is 0;
    /// a previewed check alone does not allow collecting.
    /// </summary>
    public bool CanCollect =>
        gold > 0 || (items != null && items.Length > 0) ||
        (checking > 0 && preview == 0);
}

[Serializable]
public sealed class MailboxReply
{
    public bool ok;
    public bool blocked;
    public string code;
    public long mail_id;
    public int unread;
    public int page;
    public int total;
    public int gold;
    public int fee;
    public int remaining;
    public int checking;
    public string[] blocked_names;
    public MailboxHeader[] mails;
    public MailboxBody mail;
}
