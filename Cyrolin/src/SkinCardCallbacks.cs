/*
 * Holds the click delegates for a skin card's buttons as public fields; any field left unset stays
 * null.
 */
using System;

public class SkinCardCallbacks
{
    public Action<int> OnBuyClicked;
    public Action<int> OnClaimClicked;
    public Action<int, SkinType> OnEquipClicked;
    public Action<SkinType> OnUnequipClicked;
    public Action<int> OnExchangeClicked;
    public Action<int, SkinType> OnTryNowClicked;
}
