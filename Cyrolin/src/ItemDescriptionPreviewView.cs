/*
 * Renders three parts into elements looked up by name under a root: a skin built from three sprite
 * layers, the skill text, and a row of equip-order buttons. Skin and skill data come from static
 * override delegates when they are set, and from the inventory otherwise. A failed read is logged,
 * and the display then shows an unlit skin or empty skill text. Reset clears all three parts so
 * the next show starts blank.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UIElements.Button;

/// <summary>One skin layer, captured the same way a live image supplies it.</summary>
public readonly struct SkinLayer
{
  public readonly Sprite Sprite;
  public readonly Vector2 Scale;
  public readonly bool Visible;

  public SkinLayer(Sprite sprite, Vector2 scale, bool visible)
  {
    Sprite = sprite;
    Scale = scale;
    Visible = visible;
  }

  /// <summary>A missing image yields the default layer.</summary>
  public static SkinLayer From(Image image)
    => image == null
      ? default
      : new SkinLayer(image.sprite, image.transform.localScale,
                      image.enabled && image.gameObject.activeSelf);
}

/// <summary>
/// The preview faces' display, and nothing else: it filters and lays out what a
/// caller hands it.
/// </summary>
public sealed class ItemDescriptionPreviewView
{
  public const string SkinName = "Items/Description/Skin";
  public const string SkillName = "Items/Description/Skill";
  public const string EquipOrderName = "Items/Description/EquipOrder";
  public const string EquipOrderPrefix = EquipOrderName + "/";
  public const float SkinBaseSize = 160;

  /// <summary>
  /// The index order here (body, left weapon, right weapon) is the order ShowSkin fills and the
  /// order that drawOrder indices refer to.
  /// </summary>
  public static readonly string[] LayerNames =
  {
    SkinName + "/Body", SkinName + "/LeftWeapon", SkinName + "/RightWeapon"
  };

  readonly VisualElement skin;
  readonly VisualElement[] layers;
  readonly Label skill;
  readonly VisualElement equipOrder;
  string equipOrderKey;

  public ItemDescriptionPreviewView(VisualElement root)
  {
    skin = root.Q<VisualElement>(SkinName);
    layers = Array.ConvertAll(LayerNames, name => root.Q<VisualElement>(name));
    skill = root.Q<Label>(SkillName);
    skill.enableRichText = true;
    equipOrder = root.Q<VisualElement>(EquipOrderName);
  }

  /// <summary>
  /// Optional sources that replace reading the skin layers and skill lines
  /// from the inventory.
  /// </summary>
  internal static Func<Item, (SkinLayer[], IList<int>)> SkinLayersSource;
  internal static Func<Item, string[]> SkillLinesSource;

  /// <summary>Shows the face and returns whether the caller should treat it as lit.</summary>
  public bool ShowLiveSkin(Inventory inventory, Item item)
  {
    // Only the override supplies its own draw order. The inventory path keeps the default image
    // order.
    if (SkinLayersSource != null)
    {
      var (layers, drawOrder) = SkinLayersSource(item);
      // The returned array needs at least three entries, one for each layer.
      ShowSkin(layers[0], layers[1], layers[2], drawOrder);
      return true;
    }
    try
    {
      var layers = inventory.ReadSkinLayers(item);
      ShowSkin(layers[0], layers[1], layers[2]);
      return true;
    }
    catch (Exception e)
    {
      // A false result tells the caller not to treat the face as lit.
      Debug.LogWarning($"[WARNING][ItemDescriptionPreviewView][ShowLiveSkin] item {item.ItemID}: {e.Message}");
      return false;
    }
  }

  public void ShowLiveSkill(Inventory inventory, Item item, bool equipOrderArmed,
                            Action<ItemAction> invoke)
  {
    var skill = ReadSkillLines(inventory, item);
    ShowSkill(skill[0], skill[1], equipOrderArmed ? ReadEquipOrder(inventory) : null, invoke);
  }

  internal static string[] ReadSkillLines(Inventory inventory, Item item)
  {
    // Callers index [0] and [1], so each source must return at least two lines. A failed read
    // falls back to two empty strings.
    try { return SkillLinesSource != null ? SkillLinesSource(item) : inventory.load_skill_descriptions(item.ItemID); }
    catch (Exception e)
    {
      Debug.LogWarning($"[WARNING][ItemDescriptionPreviewView][ShowLiveSkill] item {item.ItemID}: {e.Message}");
      return new[] { string.Empty, string.Empty };
    }
  }

  /// <summary>
  /// Clears the inventory's own list, which is the same one ReadEquipOrder hands out.
  /// </summary>
  public static void ResetEquipOrder(Inventory inventory) => inventory.SkillEquipActions.Clear();

  public static List<(ItemAction, Sprite)> ReadEquipOrder(Inventory inventory)
    => inventory.SkillEquipActions;

  /// <summary>Sprites in image order; draw order may bring a layer to the front.</summary>
  public void ShowSkin(SkinLayer body, SkinLayer left, SkinLayer right,
                       IList<int> drawOrder = null)
  {
    var order = new[] { body, left, right };
    // Bias starts at 1, so the container never shrinks below the base size. Only drawn layers
    // count, and Abs lets a mirrored negative scale count too. Example: body (1,1), left (-1.5,1),
    // a hidden right at (3,3) gives a bias of 1.5 and a size of 240.
    float bias = 1;
    for (int i = 0; i < layers.Length; i++)
    {
      var layer = order[i];
      var visual = layers[i];
      bool draw = layer.Visible && layer.Sprite != null;
      visual.style.backgroundImage = draw
        ? new StyleBackground(layer.Sprite) : (StyleBackground)StyleKeyword.Null;
      visual.style.scale = new Scale(new Vector3(layer.Scale.x, layer.Scale.y, 1));
      visual.style.display = draw ? DisplayStyle.Flex : DisplayStyle.None;
      if (draw) bias = Mathf.Max(bias, Mathf.Abs(layer.Scale.x), Mathf.Abs(layer.Scale.y));
    }
    skin.style.width = skin.style.height = SkinBaseSize * bias;
    // Each call moves an element to the front, so the last index listed ends up on top. For
    // example, {0,2,1} leaves the left weapon frontmost.
    foreach (int index in drawOrder ?? new[] { 0, 1, 2 }) layers[index].BringToFront();
    skin.style.display = DisplayStyle.Flex;
  }

  public void ShowSkill(string description, string details,
                        IList<(ItemAction, Sprite)> order, Action<ItemAction> invoke)
  {
    // With empty details, only the description is shown, without a trailing newline.
    var text = string.IsNullOrEmpty(details) ? description : description + "\n" + details;
    skill.text = ItemDescriptionView.FormatText(text);
    // Visibility follows the formatted text, so text that formats to empty stays hidden.
    skill.style.display = string.IsNullOrEmpty(skill.text)
      ? DisplayStyle.None : DisplayStyle.Flex;
    ShowEquipOrder(order, invoke);
  }

  public void ShowEquipOrder(IList<(ItemAction, Sprite)> order, Action<ItemAction> invoke)
  {
    // Rebuild only on a change, so the press a live session is bound to survives
    // the refresh tick. A sprite visibly repinned between builds wins the compare.
    var key = order == null ? string.Empty
      : string.Join("|", new List<(ItemAction, Sprite)>(order).ConvertAll(
          entry => entry.Item1.Id + ":" + (entry.Item2 != null ? entry.Item2.GetInstanceID() : 0)));
    // The key lists "id:spriteInstanceId" for each entry, with 0 for no sprite, joined by "|". A
    // null order gives an empty string, which still differs from the initial null key, so the
    // first call always builds.
    if (key == equipOrderKey) return;
    equipOrderKey = key;
    equipOrder.Clear();
    if (order != null)
    {
      foreach (var (action, image) in order)
      {
        var bound = action;
        var button = new Button { name = EquipOrderPrefix + bound.Id };
        button.text = ItemDescriptionView.FormatText(bound.Label);
        button.AddToClassList("item-description-action");
        button.AddToClassList("item-description-equip-order");
        if (image != null) button.style.backgroundImage = new StyleBackground(image);
        // Enabled state is read only when the buttons are built. Later ticks with the same key
        // leave it as it was.
        button.SetEnabled(bound.IsEnabled == null || bound.IsEnabled());
        // The invoke delegate must be non-null whenever the order has entries.
        button.clicked += () => invoke(bound);
        equipOrder.Add(button);
      }
    }
    equipOrder.style.display = equipOrder.childCount > 0
      ? DisplayStyle.Flex : DisplayStyle.None;
  }

  public void Reset()
  {
    foreach (var layer in layers)
    {
      layer.style.backgroundImage = StyleKeyword.Null;
      layer.style.scale = StyleKeyword.Null;
    }
    skin.style.display = DisplayStyle.None;
    skill.text = string.Empty;
    skill.style.display = DisplayStyle.None;
    equipOrder.Clear();
    equipOrder.style.display = DisplayStyle.None;
    // Nulling the key forces the next ShowEquipOrder to rebuild, even for an empty or null order.
    equipOrderKey = null;
  }
}

/// <summary>An item action's id, label and whether it is enabled.</summary>
public readonly struct ItemActionState
{
  public readonly string Id;
  public readonly string Label;
  public readonly bool Enabled;

  public ItemActionState(string id, string label, bool enabled)
  {
    Id = id;
    Label = label;
    Enabled = enabled;
  }
}
