/*
 * Handles server-targeted RPCs on the client side of a player's inventory and defines two data
 * holders they use. Most handlers pass their payload on to the Inventory object or to shared UI
 * helpers. Upgrade and enchant replies start Inventory coroutines, and shard upgrade results are
 * packed into a ShardUpgradeResult for ReceiveShardUpgradeResult. The full materials list arrives
 * as BinaryFormatter bytes read through MaterialsListBinder, and TargetOperateMaterial then
 * updates only entries already in that list. Crate openings turn their arrays into reward entries,
 * chat lines and a reward popup.
 */
using System;
using Assets.SimpleLocalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Mirror;
using UnityEngine;
using static ArmoryLocalizationHelper;

public partial class PlayerInventory : NetworkBehaviour
{
    /// <summary>
    /// Data holder with no behaviour; each side has its gold plus a uid array and a count array.
    /// </summary>
    public sealed class ShownOffer
    {
        public int revision;
        public int ownGold;
        public int partnerGold;
        public int frame;
        public int[] ownUids;
        public int[] ownCounts;
        public int[] partnerUids;
        public int[] partnerCounts;
    }

    /// <summary>
    /// Bundles the ten values of TargetShardItemUpgradeResult so ReceiveShardUpgradeResult gets
    /// them as one object.
    /// </summary>
    public sealed class ShardUpgradeResult
    {
        public string AttemptID;
        public int TargetUID;
        public int MaterialID;
        public int BeforeLevel;
        public int AfterLevel;
        public string Outcome;
        public int SafeguardUID;
        public int RemainingBalance;
        public string Reason;
        public bool Recovered;
    }

    /// <summary>
    /// Limits which types the BinaryFormatter in TargetGetMaterials may create while reading the
    /// materials list.
    /// </summary>
    private sealed class MaterialsListBinder : SerializationBinder
    {
        /// <summary>
        /// Built once: every type reachable from List&lt;material&gt; through array elements,
        /// generic arguments, base types and instance fields, public or not.
        /// </summary>
        private static readonly HashSet<Type> ListTypes = CollectTypes(typeof(List<material>), new HashSet<Type>());

        private static HashSet<Type> CollectTypes(Type type, HashSet<Type> found)
        {
            // Add returns false for a type already seen, which stops recursion on cycles such as a
            // type holding a field of its own type; null ends the walk at the top of a base chain.
            if (type == null || !found.Add(type)) return found;
            if (type.IsArray) CollectTypes(type.GetElementType(), found);
            if (type.IsGenericType)
                foreach (Type arg in type.GetGenericArguments()) CollectTypes(arg, found);
            CollectTypes(type.BaseType, found);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                CollectTypes(field.FieldType, found);
            return found;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Passing false makes an unknown name give null instead of throwing, so it falls
            // through to the rejection below.
            Type type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type != null &&
                (ListTypes.Contains(type) ||
                 type.IsPrimitive || type.IsEnum || type == typeof(string)))
                return type;
            // Any type that is unresolved, not reachable from List<material>, and not a primitive,
            // enum or string stops deserialization here.
            throw new SerializationException("Type not allowed in materials list: " + typeName);
        }
    }

    #region TargetRpc callbacks

    [TargetRpc]
    private void TargetLatestBoards(NetworkConnection target, byte[] latest)
    {
    }

    [TargetRpc]
    public void TargetItemBoughtConfirmation(NetworkConnection target, int itemUID)
    {
        
    }

    [TargetRpc]
    private void TargetListingReply(NetworkConnection target, bool isOk)
    {
    }

    [TargetRpc]
    private void TargetTotalListings(NetworkConnection target, int totalListings)
    {
    }

    [TargetRpc]
    public void TargetEnchantTransferResult(NetworkConnection target, bool success, int item_uid)
    {
        // Runs the reply on Inventory's coroutine host, so it can continue over later frames after
        // the RPC returns.
        Inventory.StartCoroutine(Inventory.enchant_trasnfer_reply(success, item_uid));
    }

    [TargetRpc]
    public void TargetItemUpgradeResult(NetworkConnection target, bool success, int item_uid)
    {
        Inventory.StartCoroutine( Inventory.item_upgrade_reply(success, item_uid) );
    }

    [TargetRpc]
    public void TargetShardItemUpgradeResult(
        NetworkConnection target,
        string attemptID,
        int targetUID,
        int materialID,
        int beforeLevel,
        int afterLevel,
        string outcome,
        int safeguardUID,
        int remainingBalance,
        string reason,
        bool recovered)
    {
        ReceiveShardUpgradeResult(new ShardUpgradeResult
        {
            AttemptID = attemptID,
            TargetUID = targetUID,
            MaterialID = materialID,
            BeforeLevel = beforeLevel,
            AfterLevel = afterLevel,
            Outcome = outcome,
            SafeguardUID = safeguardUID,
            RemainingBalance = remainingBalance,
            Reason = reason,
            Recovered = recovered
        });
    }

    [TargetRpc]
    private void TargetGetMaterials(NetworkConnection target, byte[] full_list)
    {
        // The received bytes are copied into a stream and rewound to position 0, since Deserialize
        // reads from the current position.
        System.IO.MemoryStream ms = new System.IO.MemoryStream();

        // Write the bytes into a memory stream
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        bf.Binder = new MaterialsListBinder();
        ms.Write(full_list, 0, full_list.Length);
        ms.Seek(0, System.IO.SeekOrigin.Begin);

        // The as cast leaves MaterialsList null if the stream holds some other allowed type
        // instead of a List<material>.
        Inventory.MaterialsList = bf.Deserialize(ms) as List<material>;
        Inventory.draw_materials_v2();
    }

    [TargetRpc]
    private void TargetOperateMaterial(NetworkConnection target, int materialID, int amount, bool capped)
    {
        // Matches the wire id by casting the Material_name enum to int; an id not in the list
        // gives null, and the update is then used only for the feedback delta.
        material m = Inventory.MaterialsList.Find(x=> (int)x.Material_name == materialID);
        int previousAmount = m != null ? m.Amount_held : 0;

        // amount is the new total, not a change: with 10 held and amount 15 the feedback gets 5,
        // and for an unknown material previousAmount is 0 so the whole amount is passed.
        GatheringFeel.MaterialReply(materialID, amount - previousAmount);
        if (m != null)
            m.Amount_held = amount;

        UIWarningsHandlers warnings = PlayerGeneral != null && PlayerGeneral.ObjectHelper != null
            ? PlayerGeneral.ObjectHelper.NotificationHandler
            : null;

        if (m != null && warnings != null)
        {
            // The cap depends on the material, the material_limit_v1 feature flag and the satchel
            // steps, which are null when Professions is null.
            int cap = MaterialCaps.Limit(
                m.Material_name,
                PlayerGeneral.FeatureOn("material_limit_v1"),
                PlayerGeneral.Professions?.SatchelSteps);

            // Dropping below the cap re-arms this material's full warning; the shared cap key is
            // reset only when this update crossed from at or above the cap to below it, e.g. cap
            // 100, previous 100, amount 90.
            if (amount < cap)
            {
                warnings.Notices.ResetSuppression($"material.full.{materialID}");
                if (previousAmount >= cap)
                    warnings.Notices.ResetSuppression("server.material.cap.full");
            }
            else if (capped)
            {
                // At or above the cap a warning appears only when the server flagged the change as
                // capped, keyed per material so each one warns once until re-armed above.
                warnings.UpdateLocalizedWarningOnce($"material.full.{materialID}", () => ArmoryLocalizationHelper.LocalizeWithFallback("server.material.cap.full", "This material is full. Use some first."), 3f, 600f);
            }
        }

        // Redraws even when the id was not found in the list.
        Inventory.draw_materials_v2();
    }

    [TargetRpc]
    private void TargetInsideCrate(NetworkConnection target, int[] mat_ID, int[] mat_amounts, int[] items_id, int[] items_amount, int IAP_amount, string title)
    {
        GameAudio.Play("action_chest_open");
        ObjectHelper objectHelper = PlayerGeneral.ObjectHelper;
        list_of_resourcesDB resources = objectHelper.list_of_resourcesDB;
        List<RewardNotificationEntry> rewards = new List<RewardNotificationEntry>();

        if (items_id != null && items_amount != null)
        {
            // Walks only as far as the shorter array, so unpaired ids or amounts are ignored; zero
            // or negative amounts are skipped.
            for (int i = 0; i < Mathf.Min(items_id.Length, items_amount.Length); i++)
            {
                if (items_amount[i] <= 0) continue;
                // itemKey is declared inside the loop, so each lambda captures its own key and
                // localizes the right item when invoked later.
                string itemKey = $"item.name.{items_id[i]}";
                rewards.Add(RewardNotificationEntry.FromItem(
                    () => LocalizationManager.Localize(itemKey),
                    items_id[i],
                    items_amount[i],
                    resources.getItemIcon(items_id[i])));
            }
        }

        // Material entries come after items, so chat lines and the popup list items first.
        rewards.AddRange(RewardNotification.MaterialEntries(mat_ID, mat_amounts, resources));
        string addedFormat = ArmoryLocalizationHelper.LocalizeWithFallback("ui.rewards.added.inventory", "{0} {1} added to your inventory");
        // One chat line per item and material reward; this runs before the gem entry is added, so
        // gems get their own message instead of this generic one.
        foreach (RewardNotificationEntry reward in rewards)
            objectHelper.IRC_engine.injectChat_text(string.Format(addedFormat, reward.Amount, reward.Name), "Inventory", "system");

        if (IAP_amount > 0)
        {
            rewards.Add(RewardNotificationEntry.Localized(
                () => LocalizationManager.Localize("item.name.7701"),
                IAP_amount,
                resources.getItemIcon(7701)));
            objectHelper.IRC_engine.injectChat_text(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.rewards.added.gems", "{0} gems added to your account"), IAP_amount), "Inventory", "system");
        }

        // title is treated as a localization key and resolved lazily through the lambda.
        RewardNotification.ShowLocalized(() => LocalizationManager.Localize(title), rewards);
    }

    #endregion
}
