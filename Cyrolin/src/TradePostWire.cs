/*
 * Plain serializable types for trade post and mail payloads: listing and order searches, listing
 * and order rows, allowances, quotes, price history, action results and mail. They hold data only,
 * except ItemRow.Build, which turns an item as it arrives in a listing row or mail into an
 * InventoryItem. Rows, mail headers and mail bodies reuse ItemRow, so every item they carry goes
 * through Build.
 */
using System;
using System.Collections.Generic;

public static class TradePostWire
{
    [Serializable] public class Query
    {
        public bool has_text;
        public int[] item_ids;
        public int[] seed_variants;
        public int[] filters;
        public int sort;
        public int page;
    }
    /// <summary>
    /// Same search fields as Query, plus one flag.
    /// </summary>
    [Serializable] public sealed class OrderQuery : Query { public bool match_bag; }
    [Serializable] public sealed class ItemRow
    {
        public int itemID, uniqueItemID, durability, plus, enchant, corruption;
        public string flag, mods, elemental, metadata;
        /// <summary>
        /// Builds the item in one of two ways. For a Summon definition, the suffix list stays empty
        /// and mods serves as metadata when metadata is empty. For anything else, including a null
        /// definition, mods is split on '-' and only segments that parse to ids above zero are
        /// kept. Example: "12-0-x-7" gives [12, 7].
        /// </summary>
        public InventoryItem Build(Item definition)
        {
            List<int> suffixes = new List<int>();
            // Null becomes "" so the Length check below cannot throw.
            string itemMetadata = metadata ?? "";
            // A Summon's modifier field is used as its metadata, not as
            // modifier ids.
            if (definition != null && (definition.useAs == Item.UseAs.Summon))
            {
                if (itemMetadata.Length == 0) itemMetadata = mods ?? "";
            }
            else foreach (string segment in (mods ?? "").Split('-'))
                    if (int.TryParse(segment, out int id) && id > 0) suffixes.Add(id);
            // A null or non-numeric elemental fails TryParse, which leaves tier at 0.
            int.TryParse(elemental, out int tier);
            return new InventoryItem(itemID, uniqueItemID, suffixes, plus, durability, enchant,
                corruption, tier, itemMetadata);
        }
    }
    [Serializable] public sealed class Row
    {
        public long listing_id, listed, expires;
        public ItemRow item;
        public int price, fee_paid;
        public string message, seller_name;
        public bool premium, seller_online, own;
    }
    [Serializable] public sealed class Page { public int page, pages, total; public Row[] rows; }
    [Serializable] public sealed class Allowance
    {
        public int tier, listings, cap, hours, order_cap, quantity_cap, tax_bp, max_augment_types;
    }
    /// <summary>
    /// The fields a buyer supplies for an order; OrderRow extends them.
    /// </summary>
    [Serializable] public class OrderDraft
    {
        public int item_id, qty, price, min_upgrade, min_quality, min_mods, aug_type;
        public int[] aug_types;
        public string note;
    }
    /// <summary>
    /// Adds fill counts, status and buyer details to the drafted order fields.
    /// </summary>
    [Serializable] public sealed class OrderRow : OrderDraft
    {
        public long id, expires;
        public int filled, mailed, refunded, fee_paid, part, level, item_class;
        public bool online;
        public string buyer, status;
    }
    [Serializable] public sealed class OrderPage { public int page, pages, total; public OrderRow[] rows; public Allowance allowance; }
    [Serializable] public sealed class Mine { public Row[] rows; public Allowance allowance; }
    [Serializable] public sealed class Quote { public int item_uid, part, count, bp, cap; }
    [Serializable] public sealed class History
    {
        public int item_id, upgrade, quality_tier, count, min, median, max;
        public int[] last;
        public long warn_low, warn_high;
    }
    /// <summary>
    /// One result shape with fields for listing, order, mail and ban outcomes, plus ok and code.
    /// </summary>
    [Serializable] public sealed class Result
    {
        public bool ok;
        public string code, message_key, kind;
        public long listing_id, order_id, expires, ban_until, buyer_mail_id, seller_mail_id, mail_id;
        public int item_uid, price, fee, listings, cap, premium_count, rate_bp, retry_after;
    }
    [Serializable] public sealed class MailHeader
    {
        public long id;
        public string source, sender_name, subject, state;
        public int gold, items;
        public long created, expires;
        public ItemRow[] attachments;
    }
    [Serializable] public sealed class MailBody
    {
        public long id;
        public string source, sender_name, subject, body, state;
        public int gold, checking;
        public ItemRow[] items;
    }
    /// <summary>
    /// Has fields for both a header list (mails) and a single opened body (mail), along with
    /// counters.
    /// </summary>
    [Serializable] public sealed class MailReply
    {
        public bool ok;
        public string code;
        public int unread, page, total, remaining, checking;
        public MailHeader[] mails;
        public MailBody mail;
    }
}
