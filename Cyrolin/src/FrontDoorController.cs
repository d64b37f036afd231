/*
 * Spawns and runs the front-door menu UI. Placed in the main scene with Owner, Layout and
 * SharedSettings, it creates a "FrontDoorV3" child with a second controller, its own panel
 * settings and a UIDocument, plus a video background when a graphics device exists. That spawned
 * controller has no Owner, so its own Start returns at once. It does the per-frame work in
 * LateUpdate: reconfigure the panel on screen or safe-area changes, handle Escape, refresh the
 * view and sync the background. News icons are packed into static TextCore sprite assets shared
 * across instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using TextCoreGlyphRect = UnityEngine.TextCore.GlyphRect;
using TextCoreSpriteAsset = UnityEngine.TextCore.Text.SpriteAsset;

public sealed class FrontDoorController : MonoBehaviour
{
  public static bool UsesMenuBackground { get; private set; }
  public VisualTreeAsset Layout;
  public PanelSettings SharedSettings;
  public ObjectHelper Owner;
  [Tooltip("Optional HTTPS manifest override. Empty uses /dl/menu-video/manifest.json on the selected game website.")]
  public string VideoManifestUrl;
  UIDocument document;
  PanelSettings ownedSettings;
  PanelTextSettings newsTextSettings;
  FrontDoorView view;
  FrontDoorSource back;
  FrontDoorBackground background;
  Vector2 viewport;
  Rect safeArea;
  void Awake()
  {
    // Only a scene instance with all three references sets the static flag. Spawned controllers
    // have no Owner, so they neither set nor clear it.
    if (Owner != null && Layout != null && SharedSettings != null)
      UsesMenuBackground = true;
  }
  void Start()
  {
    if (Owner == null)
      return;
    if (Layout == null || SharedSettings == null)
    {
      Debug.LogError("[ERROR][FrontDoor][FrontDoorController][Start] Main-scene references are incomplete.");
      return;
    }
    var root = new GameObject("FrontDoorV3");
    root.transform.SetParent(Owner.transform, false);
    var controller = root.AddComponent<FrontDoorController>();
    controller.ownedSettings = UiScale.CreateSettings(SharedSettings);
    controller.ownedSettings.sortingOrder = 200f;
    ConfigurePanel(controller.ownedSettings, Screen.width, Screen.height);
    controller.document = root.AddComponent<UIDocument>();
    controller.document.panelSettings = controller.ownedSettings;
    controller.document.visualTreeAsset = Layout;
    controller.Bind(Owner, controller.document);
    // Without a graphics device no background is created. The UI is still built.
    if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
      return;
    controller.background = root.AddComponent<FrontDoorBackground>();
    // The trailing slash is trimmed from the endpoint base, so a base ending in "/" does not
    // produce a double slash.
    controller.background.ManifestUrl = string.IsNullOrWhiteSpace(VideoManifestUrl)
      ? Owner._endpoint_base.TrimEnd('/') + "/dl/menu-video/manifest.json"
      : VideoManifestUrl;
    controller.background.SetFallbackCamera(Owner.gameObject.scene.GetRootGameObjects()
      .FirstOrDefault(g => g.name == "OfflineCamera")?.GetComponent<Camera>());
    controller.background.Bind(controller.view);
  }
  public static void ConfigurePanel(PanelSettings settings, int width, int height) =>
    SharedPopupController.ConfigurePanel(settings, width, height);
  public void Bind(ObjectHelper owner, UIDocument target)
  {
    // The panel's text settings are cloned rather than edited in place, and the news sprites
    // become the clone's default sprite asset. The clone is kept so OnDestroy can destroy it.
    newsTextSettings = ConfigureNewsSprites(target.panelSettings);
    document = target;
    view = new FrontDoorView(target.rootVisualElement, owner);
    back = new FrontDoorSource(owner);
    SetViewport(Screen.safeArea, new Vector2(Screen.width, Screen.height));
  }
  static readonly List<TextCoreSpriteAsset> newsSpriteAssets = new List<TextCoreSpriteAsset>();
  static PanelTextSettings ConfigureNewsSprites(PanelSettings settings)
  {
    var textSettings = settings.textSettings != null
        ? UnityEngine.Object.Instantiate(settings.textSettings)
        : ScriptableObject.CreateInstance<PanelTextSettings>();
    textSettings.defaultSpriteAsset = NewsSpriteAsset();
    settings.textSettings = textSettings;
    return textSettings;
  }
  static TextCoreSpriteAsset NewsSpriteAsset()
  {
    // Cached assets are reused only when every one still has a live material and texture.
    // Otherwise all of them are destroyed and rebuilt.
    if (newsSpriteAssets.Count > 0 && newsSpriteAssets.All(asset =>
      asset != null && asset.material != null && asset.material.mainTexture != null))
      return newsSpriteAssets[0];
    foreach (var asset in newsSpriteAssets)
    {
      if (asset == null)
        continue;
      if (asset.material != null)
        UnityEngine.Object.Destroy(asset.material);
      UnityEngine.Object.Destroy(asset);
    }
    newsSpriteAssets.Clear();
    var resources = list_of_resourcesDB.instance;
    if (resources == null)
      return null;
    foreach (var iconAssetName in FrontDoorNews.Icons)
    {
      var sprite = resources.getCachedSpriteFromUi2Atlas(iconAssetName);
      if (sprite == null)
      {
        Debug.LogWarning("[WARNING] News icon sprite missing from ui2_atlas: " + iconAssetName);
        continue;
      }
      // Each atlas texture gets one sprite asset page. The first page becomes the default and the
      // rest become its fallbacks.
      var page = newsSpriteAssets.Find(asset => asset.material.mainTexture == sprite.texture);
      if (page == null)
      {
        page = ChatPanelController.NewAtlasSpriteAsset(sprite.texture,
          "Front door news sprites " + newsSpriteAssets.Count);
        newsSpriteAssets.Add(page);
      }
      var rect = sprite.textureRect;
      ChatPanelController.AddAtlasSpriteGlyph(page, 65534u,
        new TextCoreGlyphRect((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height),
        page.faceInfo.pointSize, iconAssetName);
    }
    if (newsSpriteAssets.Count == 0)
      return null;
    newsSpriteAssets[0].fallbackSpriteAssets =
        newsSpriteAssets.Skip(1).ToList();
    foreach (var asset in newsSpriteAssets)
      asset.UpdateLookupTables();
    return newsSpriteAssets[0];
  }
  public void SetViewport(Rect safe, Vector2 pixels)
  {
    if (document != null)
      UiScale.ConfigureViewport(document.panelSettings, pixels, safe);
    viewport = pixels;
    safeArea = safe;
    view?.SetViewport(safe, pixels);
  }
  public void Refresh() => view?.Refresh();
  void OnEnable()
  {
    if (view == null)
      return;
    Refresh();
    background?.SetHeld(view.HoldsMenuFilm);
    background?.SetVisible(view.ShowsMenuBackground);
  }
  void OnDisable()
  {
    if (view != null)
      view.Root.style.display = DisplayStyle.None;
    background?.SetVisible(false);
  }
  void LateUpdate()
  {
    if (view == null)
      return;
    // Only a controller with its own panel settings reacts to changes in screen size or safe area.
    if (ownedSettings != null && (viewport.x != Screen.width || viewport.y != Screen.height ||
      safeArea != Screen.safeArea))
    {
      ConfigurePanel(ownedSettings, Screen.width, Screen.height);
      SetViewport(Screen.safeArea, new Vector2(Screen.width, Screen.height));
    }
    // Escape first tries to close the news. The back handler runs only when nothing was closed and
    // the menu may take the back action.
    if (back != null && view.IsVisible && MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape)
      && !view.CloseNews())
      FrontDoorBackKey.Handle(back);
    Refresh();
    background?.SetHeld(view.HoldsMenuFilm);
    background?.SetVisible(view.ShowsMenuBackground);
  }
  void OnDestroy()
  {
    // A controller without Owner leaves the flag alone. Destroying the cloned text settings and
    // the owned panel settings frees the per-instance copies made in Start and Bind.
    if (Owner != null)
      UsesMenuBackground = false;
    view?.Dispose(); back?.Dispose();
    if (newsTextSettings != null)
      Destroy(newsTextSettings);
    if (ownedSettings != null)
      Destroy(ownedSettings);
  }
}
