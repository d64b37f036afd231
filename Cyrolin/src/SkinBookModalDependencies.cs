using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// What the skin book's purchase and exchange modals call back into the panel with.
/// </summary>
public class SkinBookModalDependencies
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
