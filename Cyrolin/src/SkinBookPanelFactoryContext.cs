using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The skin book panel's callbacks, from which SkinBookPanelFactory builds the modal
/// dependencies.
/// </summary>
public class SkinBookPanelFactoryContext
{
    public Func<PlayerGeneral> FindLocalPlayer;
    public Action RefreshUI;
    public Action<int, SkinType> SetEquippedSkin;
    public Action<SkinType> ClearEquippedSkin;
    public Func<SkinBookPreviewController> GetPreviewController;
    public Action<int> OnTryNowPreviewStarted;
    public Func<PlayerSkinBookData> GetPlayerSkinData;
    public Func<IEnumerator, Coroutine> StartCoroutine;
    public Action<Coroutine> StopCoroutine;
}
