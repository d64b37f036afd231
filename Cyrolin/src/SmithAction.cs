/// <summary>
/// Smithing work on an item. Sent to the server as an int. RerollAll to EnchantMove are the kit
/// actions, in kit item id order (SmithingRules.KIT_ITEM_IDS); CraftAll names the last of them.
/// </summary>
public enum SmithAction
{
    None,
    Upgrade,
    Temper,
    Salvage,
    RerollAll,
    RerollOne,
    Polish,
    AddMod,
    EnchantMove,
    CraftAll = EnchantMove,
}
