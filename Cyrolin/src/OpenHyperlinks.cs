/*
 * Makes links in TextMeshPro text clickable and turns each link ID into an action. A click finds
 * the link under the pointer and measures its screen rectangle. It then hands both to
 * HyperlinkDispatch, which splits the ID on '@' and routes by its first part. Tooltip links show
 * keyword or attribute text, and item links open an item preview. Web links open a URL, loadout
 * links ask the server for a build snapshot, and unknown types report an error. OpenLinkAt and
 * OpenLinkForChat dispatch an ID without a click, with no tooltip anchor or parent.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Assets.SimpleLocalization;
using Mirror;

[RequireComponent(typeof(TMPro.TextMeshProUGUI))]  // Ensure object has TextMeshProUGUI component 
/// <summary>
/// This script finds the intersecting link in a TextMeshProUGUI, when the user clicks on it
/// </summary>
public class OpenHyperlinks : MonoBehaviour, IPointerClickHandler     // Required interface for OnPointerClick
{
    private TextMeshProUGUI pTextMeshPro;

    public ObjectHelper ObjectHelper; 
    // Awake is called when the GameObject is instantiated 
    protected virtual void Awake()
    {
        // Overwritten on every Awake with ObjectHelper.Current, so a value set in the Inspector
        // does not survive.
        ObjectHelper = ObjectHelper.Current;
        pTextMeshPro = GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// Screen-space bounds of the clicked link: the click position grown by the
    /// bottom-left and top-right corners of every character in the link.
    /// </summary>
    private Rect LinkBounds(TMP_LinkInfo linkInfo, PointerEventData eventData)
    {
        // Starting from the click point keeps the rectangle around the pointer even if the link's
        // glyphs lie elsewhere.
        Vector2 min = eventData.position, max = eventData.position;
        // Visits each character of the link. For a link starting at character 5 with length 4, it
        // visits characters 5 through 8.
        for (int k = linkInfo.linkTextfirstCharacterIndex;
                 k < linkInfo.linkTextfirstCharacterIndex + linkInfo.linkTextLength; k++)
        {
            TMP_CharacterInfo chr = pTextMeshPro.textInfo.characterInfo[k];
            foreach (Vector3 corner in new[] { chr.bottomLeft, chr.topRight })
            {
                // Glyph corners are local to the text, so they go to world space first and then to
                // screen space through the camera that took the press.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(
                    eventData.pressEventCamera, pTextMeshPro.transform.TransformPoint(corner));
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    // When the users click is detected, send the clicked screen position to the TextMeshProUGUI component
    //  It will then use TMP_TextUtilities to find the character for the click
    //  If a link is intersected, the link is dispatched
    public void OnPointerClick(PointerEventData eventData)
    {
        // -1 means no link lies under the pointer, so the click is ignored.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(pTextMeshPro, eventData.position, eventData.pressEventCamera);
        if (linkIndex != -1)
        {
             TMP_LinkInfo linkInfo = pTextMeshPro.textInfo.linkInfo[linkIndex];
             var linkIDfull = linkInfo.GetLinkID();

            // The first character's top-right corner, in world space, anchors a tooltip, and the
            // root canvas parents it.
            TMP_CharacterInfo firstChar = pTextMeshPro.textInfo.characterInfo[
                linkInfo.linkTextfirstCharacterIndex];

            HyperlinkDispatch.Dispatch(ObjectHelper, linkIDfull, LinkBounds(linkInfo, eventData),
                pTextMeshPro.transform.TransformPoint(firstChar.topRight),
                pTextMeshPro.canvas.rootCanvas.transform);
        }
    }

    public void OpenLinkAt(string fullLinkID, Rect screenBounds)
    {
        // With no sink, a tooltip link here has nowhere to show its text.
        OpenLinkForChat(fullLinkID, screenBounds, null);
    }

    // Captured chat passes its own tooltip owner here.
    public void OpenLinkForChat(string fullLinkID, Rect screenBounds, Action<string, string> tooltipSink)
    {
        // Passes a zero anchor and null parent, so only the screen bounds place any preview.
        HyperlinkDispatch.Dispatch(ObjectHelper, fullLinkID, screenBounds, Vector3.zero, null, tooltipSink);
    }

    public (string title, string description) ResolveTooltipText(string linkId)
    {
        return HyperlinkDispatch.ResolveTooltipText(linkId);
    }
}

public static class HyperlinkDispatch
{
    struct KeywordData
    {
        public string Title;
        public string Description;
    }

    /// <summary>
    /// English fallback text for the tooltip keywords, keyed by the kw attribute.
    /// </summary>
    static readonly Dictionary<string, KeywordData> keywordDictionary = CreateKeywordDictionary();

    static Dictionary<string, KeywordData> CreateKeywordDictionary() => new Dictionary<string, KeywordData>
    {
        { "season", new KeywordData { Title = "Season", Description = "Cyrolin has one season. Nothing you own ever resets."} },
        { "defense", new KeywordData { Title = "Defense", Description = "Reduces incoming physical damage from enemies. The higher the defense, the less damage you take."} },
        { "mana", new KeywordData { Title = "Mana", Description = "The magical energy required to cast spells and use special abilities."} },
    };

    /// <summary>
    /// Reads key=value pairs from every '@' part after the type. For example,
    /// "tooltip@kw=mana@title='Hi'" gives kw=mana and title=Hi. Parts without '=' are skipped, and
    /// a repeated key keeps its last value.
    /// </summary>
    static Dictionary<string, string> ParseLinkAttributes(string linkId)
    {
        var attributes = new Dictionary<string, string>();
        var parts = linkId.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 1; i < parts.Length; i++)
        {
            // Splitting into at most 2 pieces keeps any further '=' inside the value.
            var kv = parts[i].Split(new[] { '=' }, 2);
            if (kv.Length == 2)
            {
                string key = kv[0].Trim();
                string value = kv[1].Trim();
                // Requiring two characters stops a lone quote from being taken as both opening and
                // closing. Substring(1, -1) would throw for it.
                if (value.Length >= 2)
                {
                    if ((value.StartsWith("\"") && value.EndsWith("\"")) ||
                        (value.StartsWith("'") && value.EndsWith("'")))
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                }
                attributes[key] = value;
            }
        }
        return attributes;
    }

    /// <summary>
    /// A known kw gives localized title and description keys such as ui.chat.keyword.mana.title. An
    /// unknown kw is logged and falls through to the title and content attributes. Anything missing
    /// becomes an empty string.
    /// </summary>
    public static (string title, string description) ResolveTooltipText(string linkId)
    {
        var attributes = ParseLinkAttributes(linkId);

        if (attributes.TryGetValue("kw", out var kw))
        {
            if (keywordDictionary.TryGetValue(kw, out var kwData))
            {
                return (
                    ($"ui.chat.keyword.{kw}.title").LocalizeWithFallback(kwData.Title),
                    ($"ui.chat.keyword.{kw}.description").LocalizeWithFallback(kwData.Description)
                );
            }
            else
            {
                Debug.LogWarning($"[WARNING][links][OpenHyperlinks][ResolveTooltipText] Tooltip keyword '{kw}' is not defined.");
            }
        }

        attributes.TryGetValue("title", out var titleAttr);
        attributes.TryGetValue("content", out var contentAttr);
        return (titleAttr ?? string.Empty, contentAttr ?? string.Empty);
    }

    public static void Dispatch(ObjectHelper owner, string fullLinkID, Rect screenBounds,
        Vector3 tooltipAnchor, Transform tooltipParent, Action<string, string> tooltipSink = null,
        Action<string> openUrl = null)
    {
        if (string.IsNullOrEmpty(fullLinkID)) return;
        var parts = fullLinkID.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;

        var type = parts[0];

        switch (type)
        {
            // A non-empty description goes to tooltipSink when one is given. An empty description
            // is only logged.
            case "tooltip":
                var level = ResolveTooltipText(fullLinkID);
                var title = level.title;
                var description = level.description;

                if (!string.IsNullOrEmpty(description))
                {
                    if (tooltipSink != null)
                    {
                        tooltipSink(title, description);
                        return;
                    }
                }
                else
                {
                    var sceneName = owner.gameObject.scene.name;
                    Debug.LogWarning($"[WARNING][{sceneName}][OpenHyperlinks][OnPointerClick] No description found, tooltip not shown");
                }
                break;

            case "itemref":
                {
                    // The code must be exactly 8 letters or digits. "AB12CD34" passes; "AB12-CD3"
                    // or a 7-character code reports the invalid-code error.
                    var itemCode = parts.Length > 1 ? parts[1] : string.Empty;
                    var code = itemCode;
                    var looksLikeItemCode =
                        !string.IsNullOrEmpty(code) &&
                        code.Length == 8 &&
                        code.All(char.IsLetterOrDigit);
                    if (!looksLikeItemCode)
                    {
                        owner.IRC_UI.inject_error(LocalizationManager.Localize("ui.itemlink.error.invalid_code"));
                        break;
                    }

                    var localPlayer = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
                    if (localPlayer == null)
                    {
                        Debug.LogWarning($"[WARNING][{owner.gameObject.scene.name}][OpenHyperlinks][OnPointerClick] Cannot resolve item link — local player is null");
                        break;
                    }

                    // Full descriptor is held server-side keyed by ItemCode; the description UI fetches it.
                    localPlayer.RequestItemLinkPreview(code, screenBounds);
                    Debug.Log($"[INFO][{owner.gameObject.scene.name}][OpenHyperlinks][OnPointerClick] Requesting item link from server: code={code}");
                }
                break;

            // The expected format is item@id@upgrade@mods@enchant@quality. "item@1001@7@3,0,5@2"
            // gives id 1001, upgrade 7, mods [3,5] with the 0 dropped, enchant 2 and quality 0.
            // Because empty parts are removed, an empty mods field moves later fields one place
            // left. Each failed check overwrites itemErr, so only the last failure is shown.
            case "item":
                string itemErr = "";
                bool valid_upgrade = true;
                int item_id = -1;
                int upgrade = -1;
                int glimmer_count = 0;
                int quality = 0;
                var item = new Item();
                List<int> mods = new List<int>();
                if (parts.Length > 1 && int.TryParse(parts[1], out item_id))
                {

                    item = owner.ItemDatabase.FetchItemByID(item_id);

                    if (item != null)
                    {
                        if (parts.Length > 3)
                        {
                            var mods_arr = parts[3].Split(new[] { ',' },
                                        StringSplitOptions.RemoveEmptyEntries);

                            // A fourth mod entry fails the link even if it would not parse.
                            // Entries that do not parse or are 0 or less are skipped silently.
                            for (int i = 0; i < mods_arr.Length; ++i)
                            {
                                if (i >= 3)
                                {
                                    itemErr = "Invalid amount of mods (max 3)";
                                    valid_upgrade = false;
                                    break;
                                }

                                if (int.TryParse(mods_arr[i], out int modValue))
                                {
                                    if (modValue > 0)
                                        mods.Add(modValue);
                                }
                            }

                        }

                        // The upgrade is required and must be 0 to 15.
                        if (parts.Length <= 2 || !int.TryParse(parts[2], out upgrade) || upgrade < 0 || upgrade > 15)
                        {
                            itemErr = "Invalid item upgrade (numbers only from 0-15)";
                            valid_upgrade = false;
                        }


                        if (parts.Length <= 4 || !int.TryParse(parts[4], out glimmer_count))
                        {
                            itemErr = "Invalid enchant (numbers only)";
                            valid_upgrade = false;
                        }

                        // A missing quality part counts as "0"; a present one must be 0 to 9050.
                        if (!int.TryParse(parts.Length > 5 ? parts[5] : "0", out quality) || quality < 0 || quality > 9050)
                        {
                            itemErr = "Invalid quality (numbers only 0-9050)";
                            valid_upgrade = false;
                        }

                    }
                    else
                    {
                        itemErr = "Item ID doesnt exist";
                        valid_upgrade = false;
                    }
                }
                else
                {
                    itemErr = "Invalid Item ID (only numbers)";
                    valid_upgrade = false;
                }

                if (valid_upgrade)
                {
                    // Records the link's screen bounds before opening the item description in
                    // item-linking mode. The built item is flagged as having an unknown sell
                    // price.
                    ItemDescriptionBridge.SetChatPreviewSource(screenBounds);
                    owner.Inventory.showItemDescription(
                        item,
                        0,
                        Inventory.itemLocation.itemLinking,
                        new InventoryItem(item_id, 0, mods, upgrade, 100, glimmer_count, quality, 0, string.Empty)
                        {
                            unknownSellPrice = true
                        }
                    );
                }
                else
                {
                    owner.IRC_UI.inject_error(itemErr);
                }
                break;

            // A bare "link" with nothing after it does nothing.
            case "link":
                if (parts.Length <= 1)
                    break;

                // Take everything after the first '@' as the URL.
                string url = fullLinkID.Substring(fullLinkID.IndexOf('@') + 1);
                if (!ChatWebLinks.IsSafe(url))
                {
                    Debug.LogWarning($"[WARNING][links][OpenHyperlinks][Dispatch] Refused a link to another site: {url}");
                    return;
                }
                // A caller-supplied openUrl takes precedence over ChatWebLinks.Open.
                if (openUrl != null)
                    openUrl(url);
                else
                    ChatWebLinks.Open(owner, url);
                break;

            case "loadout":
                {
                    string loadoutHash = parts.Length > 1 ? parts[1] : string.Empty;
                    Debug.Log($"[INFO][{owner.gameObject.scene.name}][OpenHyperlinks][OnPointerClick] Loadout link clicked: hash={loadoutHash}");

                    // An empty hash is only logged; otherwise the server is asked for the snapshot
                    // and the build viewer, if one exists, shows loading.
                    if (!string.IsNullOrEmpty(loadoutHash))
                    {
                        var player = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
                        if (player == null)
                        {
                            Debug.LogWarning($"[WARNING][{owner.gameObject.scene.name}][OpenHyperlinks][OnPointerClick] Cannot request snapshot — local player is null");
                            break;
                        }

                        player.CmdRequestSnapshot(loadoutHash);
                        BuildViewerController.Instance?.ShowLoading();
                        Debug.Log($"[INFO][{owner.gameObject.scene.name}][OpenHyperlinks][OnPointerClick] Requesting snapshot from server: hash={loadoutHash}");
                    }
                    break;
                }

            default:
                // Any unrecognised link type shows the same invalid-code error as a bad itemref.
                owner.IRC_UI.inject_error(LocalizationManager.Localize("ui.itemlink.error.invalid_code"));
                break;
        }
    }
}
