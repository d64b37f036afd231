using System;
using UnityEngine;
using UnityEngine.UIElements;

// The Discord link drawn as one boxed control: logo mark plus a caption.
internal static class DiscordLinkButton
{
    internal const string SupportUrl = "https://discord.gg/cyrolin";
    private const string MARK = "discord_clyde_blurple";

    internal static void Decorate(Button button, list_of_resourcesDB art = null)
    {
        button.AddToClassList("discord-link-button");
        // Ignoring the pointer lets clicks on the mark reach the button instead of stopping at
        // this child.
        var mark = new VisualElement { name = "discord-mark", pickingMode = PickingMode.Ignore };
        mark.AddToClassList("discord-link-mark");
        AtlasIcon.Set(mark, (art ?? list_of_resourcesDB.instance)?.getCachedSpriteFromUi2Atlas(MARK), false);
        // Index 0 keeps the mark ahead of any text or caption already in the button.
        button.Insert(0, mark);
    }

    internal static Label Caption(Button button, string text)
    {
        var caption = new Label(text) { name = "discord-caption", pickingMode = PickingMode.Ignore };
        // Shows the text literally, so tags in it are not read as markup.
        caption.enableRichText = false;
        caption.AddToClassList("discord-link-caption");
        button.Add(caption);
        return caption;
    }

    // An absolute HTTP(S) URL without user info on a Discord host, or the
    // site's exact Discord redirect, is accepted; every other URL is not.
    internal static bool IsDiscordUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.UserInfo.Length != 0) return false;
        // && binds tighter than ||, so the path and query checks apply only to the last host.
        // Hosts must match exactly, so other subdomains fail.
        return uri.Host == "discord.gg"
               || uri.Host == "discord.com"
               || uri.Host == "www.discord.com"
               || uri.Host == "discordapp.com"
               || uri.Host == "game-portal.example"
                  && uri.AbsolutePath == "/links/"
                  && uri.Query == "?target=discord";
    }
}
