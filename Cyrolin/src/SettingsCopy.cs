/*
 * Maps the English captions of the settings screens to localization keys and returns the
 * translated text. Text does the work: a switch on the exact caption picks a key and passes that
 * key and the caption to LocalizeWithFallback. A caption the switch does not list goes on to the
 * CombatKeys dictionary, and if it is not there either, it comes back unchanged. Error,
 * ImportError and ImportSummary first pick or build an English string or template and then pass it
 * through Text, so their wording has to stay identical to a case there. Templates are translated
 * first and formatted after. Apart from the consts, the only state is the read-only CombatKeys
 * table, which is filled once when the type is initialised.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// User-facing text of the settings window and its pages.
///
/// Everything here goes through ArmoryLocalizationHelper.LocalizeWithFallback, so
/// a caption with no translation still reads the way it is written.
/// </summary>
internal static class SettingsCopy
{
    /// <summary>
    /// Const so Text can use it as a case label. A caller that passes this constant always matches,
    /// whatever the wording becomes.
    /// </summary>
    public const string QuickAccessButtons = "Quick access buttons";

    /// <summary>Turns a result code into words.</summary>
    public static string Error(string error)
    {
        // The prefix is matched ordinally, and only the text after it is carried over. For
        // example, "Parse error: bad token at 4" becomes the translated "Parse error: {0}"
        // template filled with "bad token at 4". The detail is a format argument, so braces inside
        // it are printed as they are, and it is never translated. A translated template may use
        // only {0}, or string.Format throws.
        if (error != null && error.StartsWith("Parse error: ", StringComparison.Ordinal))
            return string.Format(Text("Parse error: {0}"),
                                 error.Substring("Parse error: ".Length));
        // Any other code, such as "Empty input" or the "Invalid format: …" codes, is looked up as
        // a caption of its own. A code Text does not know is shown as written.
        return Text(error);
    }

    /// <summary>Why an import was refused (SettingsFile.Import).</summary>
    public static string ImportError(SettingsFile.Error error)
    {
        // These English strings are identical to cases in Text, so passing the result to Text
        // translates it. A wording change here needs the same change there. Any value not named
        // below, including a number cast to the enum, gets the last message.
        switch (error)
        {
            // Only two members get their own message. Both strings also appear as cases in Text,
            // which maps them to ui.settings.file.import.newer and ui.settings.file.import.hud.
            // This method returns English and translates nothing, so a caller that shows its
            // result without passing it through Text shows English.
            case SettingsFile.Error.NewerVersion:
                return "This file is from a newer game version. Update the game. Nothing changed.";
            // The HUD layout refusal ends in the same "Nothing changed." sentence as the other
            // two. That sentence is part of the caption Text matches, so removing it here but not
            // in Text would make the lookup miss and show the English.
            case SettingsFile.Error.HudLayout:
                return "The HUD layout in this file is not valid. Nothing changed.";
            // This sentence is the caption Text maps to ui.settings.file.import.bad. Every refusal
            // that ends up in this arm therefore shares one translation, whatever the enum value
            // was.
            default:
                return "This is not a Cyrolin settings file. Nothing changed.";
        }
    }

    /// <summary>
    /// Const because Text uses it as a case label. The wording is both the fallback and the value
    /// matched, so callers should pass this constant rather than a copy of the text.
    /// </summary>
    public const string ResetAllMessage =
        "Every setting on this device goes back to its default value: display, sound, " +
        "controls, HUD layout, keys, chat and nameplates. You stay signed in. Your heroes " +
        "and items do not change.";

    /// <summary>
    /// A template with two slots: {0} is the change count and {1} is the comma-joined category
    /// names (see ImportSummary). It is a case label in Text, so it must stay a const. A
    /// translation may drop or reorder the slots, but any index above {1} makes string.Format
    /// throw.
    /// </summary>
    public const string ImportMessage =
        "{0} settings change: {1}. A setting that is not in the file goes back to its " +
        "default. You stay signed in.";

    /// <summary>The confirmation line for an import, in plain words.</summary>
    public static string ImportSummary(SettingsFile.Plan plan)
    {
        // Each category name goes through Text, so a known caption is translated and any other
        // name is shown as given. For example, Changes 3 with Categories "Audio" and "Controls"
        // gives "3 settings change: Audio, Controls. A setting that is not in the file…" in
        // English. An empty Categories list leaves {1} empty.
        var names = new string[plan.Categories.Count];
        // Text is called once per category in list order, and names keeps that order. A null entry
        // in Categories matches no case and reaches Text's default, where the null check returns
        // it as null. string.Join writes nothing for a null, so the list shows an empty name
        // between two commas.
        for (int i = 0; i < names.Length; i++) names[i] = Text(plan.Categories[i]);
        // The template is translated first and formatted after, so the translation decides where
        // the count and the names appear.
        return string.Format(Text(ImportMessage), plan.Changes, string.Join(", ", names));
    }

    /// <summary>
    /// Every caption is both the value matched here and the English fallback handed to
    /// LocalizeWithFallback. If a caption's wording changes here, each call site must pass the same
    /// new string, or the call falls to default and shows its own text untranslated. Matching is
    /// exact, ordinal and case-sensitive. "Move up" and "Move Up" are different entries with
    /// different keys, and a stray space or a different punctuation mark misses. Templates with {0}
    /// come back unformatted, and the caller fills them.
    /// </summary>
    public static string Text(string caption)
    {
        // The switch compares by string value, so the order of the cases does not affect which one
        // matches. The compiler rejects a duplicate constant label, so each caption can appear
        // only once. This includes the consts ImportMessage, ResetAllMessage and
        // QuickAccessButtons: the label is their value, not their name, so a literal case with the
        // same text would be a duplicate. A null caption matches no case and goes to default.
        switch (caption)
        {
            // These are the buttons that start an export or an import. The import button caption
            // and the dialog title differ only by the question mark, and that is enough to make
            // them separate cases with separate keys. Passing the button text where the title is
            // wanted gets the button's translation.
            case "Export settings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.export", caption);
            case "Import settings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import", caption);
            // This is the title of the import confirmation dialog. Its body text is ImportMessage,
            // which ImportSummary formats.
            case "Import settings?":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.title", caption);
            // This matches the whole template, placeholders included. The result still holds {0}
            // and {1} for ImportSummary to fill.
            case ImportMessage:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.message", caption);
            // These are the outcome lines of the file actions. The import outcomes use
            // ui.settings.file.import.* keys and the export outcomes use
            // ui.settings.file.export.*. The final full stop of each sentence is part of the
            // caption that must match.
            case "Settings imported.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.done", caption);
            case "These settings are already in use.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.same", caption);
            case "Settings saved to a file.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.export.done", caption);
            // The failed-export line does not end in "Nothing changed.". The import refusals below
            // do, and for them that sentence is part of the caption.
            case "The file was not saved.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.export.failed", caption);
            // These are the refusal messages for an import. The three after this one are the exact
            // strings ImportError returns. This unreadable-file message is not among them, so it
            // reaches Text only when a caller passes it in directly.
            case "The file could not be read. Nothing changed.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.unreadable", caption);
            // This is the same literal as ImportError's default arm. If any word changes in one
            // place and not the other, Text falls through to default, and CombatKeys has no entry
            // for this sentence, so the refusal is shown in English.
            case "This is not a Cyrolin settings file. Nothing changed.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.bad", caption);
            // This matches ImportError's NewerVersion message word for word, including the middle
            // sentence that asks for an update.
            case "This file is from a newer game version. Update the game. Nothing changed.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.newer", caption);
            // This matches ImportError's HudLayout message. Its key ends in .hud and has nothing
            // to do with the ui.settings.hud.* keys of the HUD settings further down.
            case "The HUD layout in this file is not valid. Nothing changed.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.file.import.hud", caption);
            // The chat heading uses ui.chat.title, a key outside ui.settings. The settings page
            // and any other lookup of that key therefore show the same translation.
            case "Chat":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.title", caption);
            // "Report tips" uses a ui.bugreport key, while "Report a bug" further down uses
            // ui.settings.report.a.bug. The two are translated separately.
            case "Report tips":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.bugreport.tips.setting", caption);
            // Keys do not follow the caption's wording (this one lives under ui.game_menu). Look
            // each key up rather than building it from the text.
            case "Account":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.game_menu.MyAccount.name", caption);
            case "Gameplay":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.gameplay", caption);
            // The account deletion texts all use the ui.settings.delete prefix: the button, the
            // warning, the typed confirmation prompt, the scheduled-date notice and the failure
            // line.
            case "Delete account":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.delete.account", caption);
            // The number of days is written into the caption and is not a format slot. A caller
            // cannot supply it, and a sentence with any other number would not match this case.
            case "Your account and heroes are deleted after 30 days. Sign in again before then to cancel.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.delete.warning", caption);
            // The word DELETE is inside the caption, so a translation of this key may rewrite it.
            // This lookup only supplies the prompt text and has no part in what the user types.
            case "Type DELETE to confirm.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.delete.type", caption);
            // The caller fills {0} after translation, so a translation must keep that slot.
            case "Your account is set for deletion on {0}. Sign in again before then to cancel.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.delete.done", caption);
            // The retry sentence is generic, but its key is under ui.settings.delete. Any other
            // screen asking for the same sentence gets the deletion wording.
            case "The request failed. Try again.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.delete.failed", caption);
            // The reset-all captions follow the same pattern as import: a button, a question used
            // as the title, the long explanation in ResetAllMessage, and a done line.
            case "Reset all settings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.reset.all", caption);
            case "Reset all settings?":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.reset.all.title", caption);
            // The label is the const itself, so this case and ResetAllMessage cannot differ. Only
            // a caller that passes a hand-typed copy of the sentence can miss it.
            case ResetAllMessage:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.reset.all.message", caption);
            case "All settings reset to defaults.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.reset.all.done", caption);
            case "Audio":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.audio", caption);
            case "Show the song name when the music changes":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.music.popup", caption);
            // These two captions use ui.firstsetup keys. "Open" is a bare word, so any settings
            // screen that asks Text for "Open" gets the first-setup translation.
            case "Make it fit your screen":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.firstsetup.title", caption);
            case "Open":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.firstsetup.open", caption);
            case "Open the music player":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.music.player", caption);
            // The credit line is one caption with one key. A change to its spelling has to be made
            // both in this label and in the caller's string, or the lookup misses.
            case "Music by Dario Fenwick":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.music.artist", caption);
            // These size captions each name their part of the screen. They are separate from the
            // bare "Size" further down, which is tied to a quick-access key.
            case "UI size":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.ui.size", caption);
            case "HUD size":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.hud.size", caption);
            // "HUD shortcuts" and "HUD layout" are distinct from "Edit HUD layout" further down,
            // which has its own key.
            case "HUD shortcuts":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.hud.shortcuts", caption);
            case "HUD layout":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.hud.layout", caption);
            case "Minimap":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.minimap", caption);
            case "Small":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.small", caption);
            // These are the quick-access panel texts. The key of the sign-in hint spells out every
            // word of the sentence, and several longer captions below use the same pattern.
            case "Quick-access panels":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.panels", caption);
            case "Sign in to save quick-access panels.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.sign.in.to.save.quick.access.panels", caption);
            // The bare "Left" and "Right" resolve to ui.settings.quick.access.left and .right. Any
            // other screen asking for these words gets the quick-access wording. "Left group" and
            // "Right group" are separate captions.
            case "Left":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.left", caption);
            case "Right":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.right", caption);
            case "Size":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.size", caption);
            case "Left group":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.left.group", caption);
            case "Right group":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.right.group", caption);
            // "Button size" and the bare "Size" are two captions with two quick-access keys.
            case "Button size":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.button.size", caption);
            // "Back" uses the shared ui.back key rather than a settings key.
            case "Back":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.back", caption);
            case "Extra buttons appear on the next page.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.pages", caption);
            // "Move earlier" and "Move later" use ui.settings.move.earlier and .later. They are
            // separate from both the title-case "Move Up" / "Move Down" and the nameplate "Move
            // up" / "Move down".
            case "Move earlier":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.move.earlier", caption);
            case "Move later":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.move.later", caption);
            // The "Window size" and "Text size" keys have no group prefix, while "Window mode",
            // "Windowed" and "Borderless" further down use ui.settings.window.* keys.
            case "Window size":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.window.size", caption);
            case "Text size":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.text.size", caption);
            case "Low-health warning":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.low.health.warning", caption);
            case "Close chat keyboard when hit":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.chat.close.on.hit", caption);
            case "Reduced motion":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.reduced.motion", caption);
            case "Screen shake":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.screen.shake", caption);
            // "Ambience" is followed by the bare "Low" case. "Medium" further down uses the
            // generic ui.settings.medium key, so these two level words are translated under
            // different prefixes.
            case "Ambience":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.ambience", caption);
            case "Low":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.ambience.low", caption);
            case "Weather and world effects":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.world.effects", caption);
            case "Sit when idle":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.sit.when.idle", caption);
            // "PC" and "PC display" are separate headings. "PC display" and the frame-rate lines
            // use the ui.settings.pc prefix, while the bare "PC" uses ui.settings.pc itself.
            case "PC":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pc", caption);
            case "Window mode":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.window.mode", caption);
            case "Windowed":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.window.windowed", caption);
            case "Borderless":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.window.borderless", caption);
            case "PC display":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pc.display", caption);
            case "FPS limit":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pc.fps.limit", caption);
            // "Unlimited" is a bare word under a pc key, so any other screen asking for
            // "Unlimited" gets the frame-rate wording.
            case "Unlimited":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pc.unlimited", caption);
            // Both notes are full sentences, and their full stops are part of the match.
            case "VSync overrides FPS limits.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pc.vsync.active", caption);
            case "FPS drops in menus and when idle.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pc.fps.idle", caption);
            // These are section headings. "Windows" in the plural is its own caption, separate
            // from "Windowed" and "Window size".
            case "Display":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.display", caption);
            case "Windows":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.windows", caption);
            case "Controls":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.controls", caption);
            case "Interface":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.interface", caption);
            case "Keyboard":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.keyboard", caption);
            // "Item selling" and "Sell quality filter" are separate from the long "Sell Unlocked…"
            // caption further down, which has its own key.
            case "Item selling":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.item.selling", caption);
            case "Sell quality filter":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.sell.quality.filter", caption);
            case "Inventory slot size":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.inventory.slot.size", caption);
            // The "Combat and requests" heading is in this switch, while the "Combat" heading and
            // its options are in CombatKeys. A wording change to either has to be made in a
            // different place.
            case "Combat and requests":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.combat.and.requests", caption);
            case "Show skill range":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.show.skill.range", caption);
            case "Ignore non-guild requests":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.ignore.non.guild.requests", caption);
            // The key of this note is the sentence itself, spelled out with dots.
            case "Applies to trade and party requests.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.applies.to.trade.and.party.requests", caption);
            case "Report a bug":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.report.a.bug", caption);
            // These are the audio channel names. "Effects" here and "Sound effects" and "Effects
            // volume" below are three captions with three keys. "Master" and "Monsters" are bare
            // words tied to audio keys, so another screen asking for "Monsters" gets the audio
            // wording.
            case "Master":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.audio.master", caption);
            case "Effects":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.audio.effects", caption);
            case "Monsters":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.audio.monsters", caption);
            case "Footsteps":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.audio.footsteps", caption);
            // "Mute" and the background-mute sentence have separate keys and are matched
            // independently.
            case "Mute":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.audio.mute", caption);
            case "Mute when the game is in the background":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.audio.mute.background", caption);
            case "Music":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.music", caption);
            case "Music volume":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.music.volume", caption);
            case "Sound effects":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.sound.effects", caption);
            case "Effects volume":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.effects.volume", caption);
            // The nameplate texts use the ui.settings.np prefix. The key of the heading ends in
            // .heading, although the caption is just "Nameplates".
            case "Nameplates":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.heading", caption);
            case "Preset":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.preset", caption);
            // "Preset: Custom" is one caption, colon included. There is no "Custom" case, so a
            // caller that builds "Preset: " plus a word gets a string that matches nothing here or
            // in CombatKeys, and it is shown untranslated.
            case "Preset: Custom":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.preset.custom", caption);
            // "Full", "Compact" and "Minimal" are bare words under np keys. CombatKeys has its own
            // preset names, such as "Relaxed" and "Aggressive".
            case "Full":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.full", caption);
            case "Compact":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.compact", caption);
            case "Minimal":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.minimal", caption);
            // "Details only on tap" and the shorter "On tap" further down are separate captions
            // with separate keys.
            case "Details only on tap":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.details.on.tap", caption);
            case "My name":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.my.name", caption);
            case "Other players' names":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.other.names", caption);
            case "Guild":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.guild", caption);
            case "Title":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.title", caption);
            // "Power arrows" here and "Level / rebirth arrows" below map to np.power and
            // np.arrows, two separate keys.
            case "VIP crown":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.vip", caption);
            case "Power arrows":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.power", caption);
            case "HP bars":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.hp.bars", caption);
            // "Mine", "Party" and "Enemies" are bare words under np keys, so other screens asking
            // for them get the nameplate wording.
            case "Mine":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.mine", caption);
            case "Party":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.party", caption);
            case "Enemies":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemies", caption);
            // The parentheses and the comma are part of the caption. "Name panel" further down is
            // a separate, shorter caption.
            case "Name panel (order, on/off)":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.name.order", caption);
            // "Name" is a bare word under ui.settings.np.name, so any screen asking for "Name"
            // gets the nameplate translation.
            case "Name":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.name", caption);
            case "Tier jewel":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.jewel", caption);
            // The spaces around the slash are part of the match. "Level/rebirth arrows" without
            // them falls through to default and is returned untranslated.
            case "Level / rebirth arrows":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.arrows", caption);
            // Lower-case "always" and "Always" further down are separate entries with separate
            // keys. Changing the case of either caption moves it onto the other key.
            case "always":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.always", caption);
            // These are the parts of the guild panel. "Guild" higher up is a separate, bare
            // caption with its own key.
            case "Guild panel":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.guild.panel", caption);
            case "Guild tag":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.guild.tag", caption);
            case "Guild name":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.guild.name", caption);
            case "Position":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.position", caption);
            case "Name panel":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.name.panel", caption);
            // "Below the feet" and "Above the head" map to np.below and np.above. The shorter
            // "Above" and "Below" map to np.place.above and np.place.below, so the four captions
            // are translated independently.
            case "Below the feet":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.below", caption);
            case "Above the head":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.above", caption);
            case "Above":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.place.above", caption);
            case "Below":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.place.below", caption);
            case "Details line":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.details.line", caption);
            case "Move up":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.move.up", caption);
            case "Move down":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.move.down", caption);
            // Short, generic captions map to one key wherever they are asked for. "Text" and
            // "Panel" always use the nameplate opacity keys, "Low" uses the ambience key, and
            // "Size" the quick-access key. Any other screen asking for the same word gets that
            // same translation.
            case "Text":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.opacity.text", caption);
            case "Panel":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.opacity.panel", caption);
            // The layout choices come next. The key for "Name below" ends in .split, so it cannot
            // be worked out from the caption.
            case "Name below":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.layout.split", caption);
            case "Classic":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.layout.classic", caption);
            // For the preview labels, "My tag" uses preview.self, "Sample" uses preview.other and
            // "Far player" uses preview.far. "Preview (your tag)" further down uses
            // preview.players, and the plain "Preview" uses np.preview.
            case "My tag":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.preview.self", caption);
            case "Sample":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.preview.other", caption);
            case "Far player":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.preview.far", caption);
            case "Lighter panels on far players":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.lighter.far.panels", caption);
            case "Guild initials only":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.guild.initials.only", caption);
            case "Hide my nameplate":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.hide.own", caption);
            case "Preview (your tag)":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.preview.players", caption);
            // The whole sentence, with its list, slash and spelling "colour", is one caption and
            // must match character for character.
            case "Always shown, under the feet: name, title, VIP crown, guild, party HP, enemy-guild / PvP colour.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.always.players", caption);
            // "Reset to default" here, "Reset defaults" for keybindings and "Reset to defaults" in
            // CombatKeys are three captions with three keys, so each caller must pass its own
            // exact form.
            case "Reset to default":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.reset", caption);
            // This done line ends with a full stop, while "All keybindings reset to defaults"
            // further down has none. Each form must be passed exactly as written.
            case "Nameplate settings reset to defaults.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.reset.done", caption);
            // These are the enemy name options. The key of "Targeted or hurt" sits under
            // enemy.names, not under a key named after the caption.
            case "Enemy names":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.names", caption);
            case "Always":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.always.on", caption);
            case "Targeted or hurt":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.names.targeted", caption);
            case "Level number":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.level", caption);
            case "On tap":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.on.tap", caption);
            // "HP bar" here, singular and for enemies, and "HP bars" higher up, plural and for
            // nameplates, are two captions with two keys.
            case "HP bar":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.hp", caption);
            case "After first hit":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.hp.first", caption);
            case "Only target":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.hp.target", caption);
            // The captions use the spelling "Colour". A caller that writes "Color" misses the
            // case.
            case "Level colours on names":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.level.colours", caption);
            case "Colour-blind level marks (arrows)":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.cb.arrows", caption);
            case "Elite / boss ground ring":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.ring", caption);
            // The caption starts with a literal exclamation mark. The note "'!' = fights you…"
            // further down has its own key.
            case "! when an enemy fights you":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.aggro", caption);
            case "Red HP frame when it fights you":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.frame", caption);
            case "Striped bar: another player's enemy":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.striped", caption);
            // This caption is lower case throughout, as "always" is. "Safety: always on" with a
            // capital would not match.
            case "safety: always on":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.safety", caption);
            case "Safety marks cannot be turned off: they stop you from dying or wasting attacks.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.safety.note", caption);
            case "Preview":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.preview", caption);
            case "Names: grey = far below you, white = near, orange = above, red = far above.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.note", caption);
            // The quotes around the exclamation mark are straight apostrophes. Curly quotes would
            // not match this case.
            case "'!' = fights you. Red frame = fight. Stripes = another player's enemy.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.enemy.note2", caption);
            case "Camera":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.camera", caption);
            // "+0" is literal text in the caption, not a format slot.
            case "Sell Unlocked sells +0 items below this quality.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.sell.unlocked.sells.0.items.below.this.quality", caption);
            case "Pet names":
                // Callers always ask for "Pet names"; only the wording shown changes. When
                // ObjectHelper.Current is set and its MinionsEnabled is true, a different key is
                // used with "Minion names" as the fallback. With no Current, the pet wording is
                // used. The flag is read on every call, so a label built earlier keeps the wording
                // it got then.
                return ObjectHelper.Current != null && ObjectHelper.Current.MinionsEnabled
                    ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.minion.names", "Minion names")
                    : ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pet.names", caption);
            // "All", "Others", "None", "Near", "Medium" and "Far" use generic ui.settings keys.
            // The combat choice "All around (360°)" is a different caption and lives in
            // CombatKeys.
            case "All":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.all", caption);
            case "Others":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.others", caption);
            case "None":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.none", caption);
            case "Near":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.near", caption);
            case "Medium":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.medium", caption);
            case "Far":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.far", caption);
            // "Edit HUD layout" is a caption of its own and does not reuse the "HUD layout" key.
            case "Edit HUD layout":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.edit.hud.layout", caption);
            case "Camera zoom":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.camera.zoom", caption);
            // These are the movement options. "Joystick" is a bare word under ui.settings.joystick
            // and is also named inside the hint "Select Joystick to change its controls.", which
            // has its own key.
            case "Movement":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.movement", caption);
            case "Joystick":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.joystick", caption);
            case "D-pad":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.d.pad", caption);
            // "Tap" and "Click to walk" each have an explanation sentence with its own key. The
            // two sentences differ only in their first words, and each must be passed whole.
            case "Tap":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.tap", caption);
            case "Tap mode moves toward the point you select.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.tap.mode.moves.toward.the.point.you.select", caption);
            case "Click to walk":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.click.to.walk", caption);
            case "Click to walk moves toward the point you select.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.click.to.walk.moves.toward.the.point.you.select", caption);
            // These are the EXP bar options. "Under HP and MP" and "Bottom of the screen" are
            // choices of the position caption above them.
            case "Show loot button":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.show.loot.button", caption);
            case "EXP bar position":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.exp.bar.position", caption);
            case "Always show EXP numbers on the bar":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.exp.numbers.always", caption);
            case "Under HP and MP":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.exp.bar.under", caption);
            case "Bottom of the screen":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.exp.bar.bottom", caption);
            // The label is the const, so the caption and the case cannot differ. The key ends in
            // .buttons, unlike the .panels key of "Quick-access panels".
            case QuickAccessButtons:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quick.access.buttons", caption);
            case "Choose HUD buttons":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.choose.hud.buttons", caption);
            case "Hide when released":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.hide.when.released", caption);
            // These are the joystick options, each a short caption with its own key.
            case "Move base":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.move.base", caption);
            case "Snap to finger":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.snap.to.finger", caption);
            case "Movement range":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.movement.range", caption);
            case "Select Joystick to change its controls.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.select.joystick.to.change.its.controls", caption);
            case "Game interface":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.game.interface", caption);
            // The beta note is a full sentence with two full stops, and both are part of the
            // match.
            case "Language":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.language", caption);
            case "Other languages are in beta. Some text may not fit.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.other.languages.are.in.beta.some.text.may.not.fit", caption);
            case "Overlays":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.overlays", caption);
            case "FPS and hardware info":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.fps.and.hardware.info", caption);
            // "On" and "Off" further down use ui.settings.on and ui.settings.off. Every screen
            // asking for these words shares one translation for each.
            case "On":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.on", caption);
            case "Connection":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.connection", caption);
            // "Automatic" is a bare word under a connection key, so any other screen asking for
            // "Automatic" gets the connection wording. "TCP" and "UDP" also go through the lookup,
            // so a translation can change how they are shown.
            case "Automatic":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.connection.auto", caption);
            case "TCP":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.connection.tcp", caption);
            case "UDP":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.connection.udp", caption);
            // These two notes describe the connection choice. Their full stops are part of the
            // match.
            case "This server does not offer this type.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.connection.locked", caption);
            case "A change applies when you are out of a fight.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.connection.note", caption);
            case "Off":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.off", caption);
            // These two keyboard notes differ only in their endings, and each has its own
            // spelled-out key.
            case "Keyboard controls are available on PC.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.keyboard.controls.are.available.on.pc", caption);
            case "Keyboard controls are not available yet.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.keyboard.controls.are.not.available.yet", caption);
            // The ampersand is part of both headings. "Movement and actions" would not match.
            case "Movement & actions":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.movement.actions", caption);
            case "Skills & potions":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skills.potions", caption);
            case "Menus":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.menus", caption);
            case "Skills":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skills", caption);
            case "Potions":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.potions", caption);
            case "Actions":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.actions", caption);
            // These title-case captions use ui.settings.move.* keys, while the lower-case "Move
            // up" and "Move down" use ui.settings.np.move.* keys. Each casing gets its own
            // translation.
            case "Move Up":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.move.up", caption);
            case "Move Down":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.move.down", caption);
            case "Move Left":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.move.left", caption);
            case "Move Right":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.move.right", caption);
            // Each numbered skill is its own caption. A label built at runtime, such as "Skill 7",
            // matches no case here, is not in CombatKeys either, and comes back as given without
            // translation.
            case "Skill 1":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skill.1", caption);
            case "Skill 2":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skill.2", caption);
            case "Skill 3":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skill.3", caption);
            case "Skill 4":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skill.4", caption);
            case "Skill 5":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skill.5", caption);
            case "Skill 6":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skill.6", caption);
            case "Swap Skills":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.swap.skills", caption);
            // "HP Potion" and "Health Potion", "D-pad" and "DPad", "Swap Skills" and "Skills Swap"
            // are each separate entries with separate keys. A caller gets the translation of
            // whichever spelling it passes.
            case "HP Potion":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.hp.potion", caption);
            case "MP Potion":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.mp.potion", caption);
            case "Inventory":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.inventory", caption);
            case "Menu":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.menu", caption);
            // "Toggle Chat" is separate from the bare "Chat" heading, which uses ui.chat.title.
            case "Toggle Chat":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.toggle.chat", caption);
            case "Quest Log":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.quest.log", caption);
            // Unlike "Pet names", "Pet Menu" has no branch on ObjectHelper.Current, so it keeps
            // the pet wording whatever MinionsEnabled is.
            case "Pet Menu":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pet.menu", caption);
            case "Achievements":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.achievements", caption);
            // The action names are written in title case. "Pick Up Item" and "Auto Aim" match only
            // with these capitals.
            case "Pick Up Item":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.pick.up.item", caption);
            case "Auto Aim":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.auto.aim", caption);
            case "Reset defaults":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.reset.defaults", caption);
            // This line has no final full stop. A caller that adds one falls through to default
            // and gets the English.
            case "All keybindings reset to defaults":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.all.keybindings.reset.to.defaults", caption);
            case "Share layout":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.share.layout", caption);
            case "Copy":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.copy", caption);
            case "Paste":
                // "Paste" uses a ui.hud.editor key while "Copy" uses ui.settings.copy, so a paste
                // button on any screen gets the HUD editor translation.
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.paste", caption);
            // The bare "Import" and "Export" are separate from "Import settings", "Import
            // keybindings" and their export counterparts, which each have their own key.
            case "Import":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.import", caption);
            case "Export":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.export", caption);
            // "Not Set" has a capital S, and "Not set" would not match.
            case "Not Set":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.not.set", caption);
            // The caption ends in the single ellipsis character. Three full stops in a row do not
            // match it.
            case "Press a key…":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.press.a.key", caption);
            // These are the texts of the keybinding profile dialog. They all use ui.settings keys
            // named after their words.
            case "Export keybindings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.export.keybindings", caption);
            case "Import keybindings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.import.keybindings", caption);
            case "Profile name":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.profile.name", caption);
            case "Paste the keybind profile JSON":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.paste.the.keybind.profile.json", caption);
            case "My Keybinds":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.my.keybinds", caption);
            case "Cancel":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.cancel", caption);
            case "Copy to clipboard":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.copy.to.clipboard", caption);
            // The final exclamation mark is part of the caption.
            case "Keybindings copied to clipboard!":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.keybindings.copied.to.clipboard", caption);
            // Joined with string.Format: one whole sentence, one key.
            case "Imported {0} keybindings ({1} skipped)":
                // {0} is the imported count and {1} the skipped count. A translation must not add
                // a slot beyond {1}.
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.imported.0.keybindings.1.skipped", caption);
            // Nothing in this class fills this template. It is returned with {0} still in it, so
            // the caller must format it after translation or the braces are shown.
            case "Import failed: {0}":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.import.failed.0", caption);
            // The arrow is a single character and must match exactly. The caller fills {0} and {1}
            // after translation, so a translation may reorder them.
            case "Swapped: {0} → {1}":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.swapped.0.1", caption);
            // "Empty input" reaches this case through Error as a whole code, without any prefix
            // handling.
            case "Empty input":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.empty.input", caption);
            // These codes reach Text through Error whole, because they lack the "Parse error: "
            // prefix. The caller's string must equal the caption here letter for letter.
            case "Invalid format: missing 'bindings' section":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.invalid.format.missing.bindings.section", caption);
            case "Invalid format: cannot find bindings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.invalid.format.cannot.find.bindings", caption);
            case "Invalid format: malformed bindings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.invalid.format.malformed.bindings", caption);
            case "Invalid format: unclosed bindings":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.invalid.format.unclosed.bindings", caption);
            // Error asks for this exact template when a code starts with "Parse error: ", and
            // fills it with the rest of that code. The translation must keep {0}, or the detail is
            // lost.
            case "Parse error: {0}":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.parse.error.0", caption);
            // The two rebinding warnings are full sentences. Each is one key, and the "Warning:"
            // prefix is part of the match.
            case "Warning: Enter is used for chat. Rebinding may affect chat input.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.warning.enter.is.used.for.chat.rebinding.may.affect.chat.input", caption);
            case "Warning: Escape is commonly used to close menus.":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.warning.escape.is.commonly.used.to.close.menus", caption);
            // "Previous" and "Next" are bare words under generic ui.settings keys.
            case "Previous":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.previous", caption);
            case "Next":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.next", caption);
            // "Mana Potion" and "MP Potion" higher up are also separate entries with separate
            // keys.
            case "Mana Potion":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.mana.potion", caption);
            case "Health Potion":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.health.potion", caption);
            // "Loot" is a bare word, separate from "Show loot button".
            case "Loot":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.loot", caption);
            case "DPad":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.dpad", caption);
            case "Skills Swap":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.skills.swap", caption);
            // For example, "Large" has no case above, so it is found in CombatKeys and looked up
            // as ui.settings.combat.large, while "Small" matches above under ui.settings.small.
            // The keys there are literals, so "0.5 s" maps to a key with an underscore that could
            // not be built from the caption. "Preset applied: {0}" comes back still holding its
            // slot.
            default:
                // Combat captions are looked up in their own table; anything else
                // is returned as written.
                string key;
                // Only captions that no case above matches get here, so a caption listed both in
                // the switch and in CombatKeys always uses the switch's key. CombatKeys is filled
                // with collection-initializer Add calls. If a caption is listed twice there, this
                // throws while the class is first initialised, and every member of SettingsCopy
                // then fails, so each caption may appear only once. Dictionary lookup is ordinal
                // and case-sensitive, like the switch. A caption found in neither place is
                // returned unchanged and untranslated.
                return caption != null && CombatKeys.TryGetValue(caption, out key)
                    ? ArmoryLocalizationHelper.LocalizeWithFallback(key, caption)
                    : caption;
        }
    }

    // Captions of the combat settings and their keys.
    private static readonly Dictionary<string, string> CombatKeys =
        new Dictionary<string, string>
    {
        { "Combat", "ui.settings.combat" },
        { "Reset to defaults", "ui.settings.combat.reset.to.defaults" },
        { "Combat settings reset to defaults.", "ui.settings.combat.reset.done" },
        { "Preset applied: {0}", "ui.settings.combat.preset.applied" },
        { "Relaxed", "ui.settings.combat.relaxed" },
        { "Aggressive", "ui.settings.combat.aggressive" },
        { "PvP hunter", "ui.settings.combat.pvp.hunter" },
        { "Attack button", "ui.settings.combat.attack.button" },
        { "Pick", "ui.settings.combat.pick" },
        { "Interruptions", "ui.settings.combat.interruptions" },
        { "Hit back", "ui.settings.combat.hit.back" },
        { "Players", "ui.settings.combat.players" },
        { "Tap and clear", "ui.settings.combat.tap.and.clear" },
        { "Target signal", "ui.settings.combat.target.signal" },
        { "Outside arenas the rules already forbid this.", "ui.settings.combat.outside.arenas.the.rules.already.forbid.this" },
        { "After the target dies", "ui.settings.combat.after.the.target.dies" },
        { "Attack press when you have a target", "ui.settings.combat.attack.press.when.you.have.a.target" },
        { "Attack while walking", "ui.settings.combat.attack.while.walking" },
        { "Skills pick a target automatically", "ui.settings.combat.skills.pick.a.target.automatically" },
        { "Stop when the target leaves range or sight", "ui.settings.combat.stop.when.the.target.leaves.range.or.sight" },
        { "Pick area", "ui.settings.combat.pick.area" },
        { "Max pick range", "ui.settings.combat.max.pick.range" },
        { "Pick priority (monsters)", "ui.settings.combat.pick.priority.monsters" },
        { "Pick targets behind obstacles", "ui.settings.combat.pick.targets.behind.obstacles" },
        { "Monsters and players both in front", "ui.settings.combat.monsters.and.players.both.in.front" },
        { "Show the pick area on press", "ui.settings.combat.show.the.pick.area.on.press" },
        { "A second monster hits you", "ui.settings.combat.a.second.monster.hits.you" },
        { "Switch delay", "ui.settings.combat.switch.delay" },
        { "Finish low targets first", "ui.settings.combat.finish.low.targets.first" },
        { "First set A second monster hits you to Switch to the attacker.", "ui.settings.combat.lock.interrupt" },
        { "First turn on Auto-target players.", "ui.settings.combat.lock.auto.target.players" },
        { "Hit back monsters", "ui.settings.combat.hit.back.monsters" },
        { "Hit back players", "ui.settings.combat.hit.back.players" },
        { "Hit back delay", "ui.settings.combat.hit.back.delay" },
        { "Hit back while moving", "ui.settings.combat.hit.back.while.moving" },
        { "Auto-target players", "ui.settings.combat.auto.target.players" },
        { "Blue picks", "ui.settings.combat.blue.picks" },
        { "Never my guild", "ui.settings.combat.never.my.guild" },
        { "Never my party", "ui.settings.combat.never.my.party" },
        { "Never guild allies", "ui.settings.combat.never.guild.allies" },
        { "Never friends", "ui.settings.combat.never.friends" },
        { "Never White players", "ui.settings.combat.never.white.players" },
        { "Only players who hit me first", "ui.settings.combat.only.players.who.hit.me.first" },
        { "Skip much lower players", "ui.settings.combat.skip.much.lower.players" },
        { "A tapped target stays", "ui.settings.combat.a.tapped.target.stays" },
        { "Tap the target bar to clear", "ui.settings.combat.tap.the.target.bar.to.clear" },
        { "Tap on the ground clears the target", "ui.settings.combat.tap.on.the.ground.clears.the.target" },
        { "Bracket around the target", "ui.settings.combat.bracket.around.the.target" },
        { "Bracket size", "ui.settings.combat.bracket.size" },
        { "High-contrast bracket", "ui.settings.combat.high.contrast.bracket" },
        { "Target bar", "ui.settings.combat.target.bar" },
        { "Target picture on the Attack button", "ui.settings.combat.target.picture.on.the.attack.button" },
        { "Sound on a new target", "ui.settings.combat.sound.on.a.new.target" },
        { "Red outline on the target", "ui.settings.combat.red.outline.on.the.target" },
        { "Stop and wait", "ui.settings.combat.stop.and.wait" },
        { "Attack the next one", "ui.settings.combat.attack.the.next.one" },
        { "Keep target", "ui.settings.combat.keep.target" },
        { "Pick the next one", "ui.settings.combat.pick.the.next.one" },
        { "Front only (90°)", "ui.settings.combat.front.only.90" },
        { "Front half (180°)", "ui.settings.combat.front.half.180" },
        { "All around (360°)", "ui.settings.combat.all.around.360" },
        { "Short (3)", "ui.settings.combat.short.3" },
        { "Normal (5)", "ui.settings.combat.normal.5" },
        { "Long (7)", "ui.settings.combat.long.7" },
        { "Closest", "ui.settings.combat.closest" },
        { "Lowest health", "ui.settings.combat.lowest.health" },
        { "Highest threat", "ui.settings.combat.highest.threat" },
        { "The one hitting me", "ui.settings.combat.the.one.hitting.me" },
        { "Monsters first", "ui.settings.combat.monsters.first" },
        { "Players first", "ui.settings.combat.players.first" },
        { "Keep current target", "ui.settings.combat.keep.current.target" },
        { "Switch to the attacker", "ui.settings.combat.switch.to.the.attacker" },
        { "Instant", "ui.settings.combat.instant" },
        { "0.5 s", "ui.settings.combat.0_5.s" },
        { "1 s", "ui.settings.combat.1.s" },
        { "2 s", "ui.settings.combat.2.s" },
        { "Outlaws and flagged players", "ui.settings.combat.outlaws.and.flagged.players" },
        { "Outlaws only", "ui.settings.combat.outlaws.only" },
        { "10 levels", "ui.settings.combat.10.levels" },
        { "20 levels", "ui.settings.combat.20.levels" },
        { "50 levels", "ui.settings.combat.50.levels" },
        { "Normal", "ui.settings.combat.normal" },
        { "Large", "ui.settings.combat.large" },
        { "Extra large", "ui.settings.combat.extra.large" },
    };
}
