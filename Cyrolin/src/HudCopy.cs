// Captions shown by the HUD. Each known caption maps to a localization key;
// unknown captions are returned unchanged.

internal static class HudCopy
{
    /// <summary>
    /// This caption is a const so it can serve as a case label below; callers that show this prompt
    /// can pass the same constant, which keeps the lookup matching.
    /// </summary>
    public const string ConnectionAskText = "Connection unstable. Try another type?";

    /// <summary>
    /// Matching is exact and case-sensitive on the whole caption string, so a caption that differs
    /// by one character, a trailing space or a line break falls through to the default branch. A
    /// null caption matches no case and comes back as null. Every branch passes its key and the
    /// caption itself to LocalizeWithFallback.
    /// </summary>
    public static string Text(string caption)
    {
        // C# rejects duplicate case labels, so each caption appears only once and maps to exactly
        // one key; a caption reused on two screens gets the same translation on both.
        switch (caption)
        {
            // Many keys sit under ui.hud and follow the caption text lower-cased with punctuation
            // dropped, but several branches below point into other namespaces.
            case "Chat": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.chat", caption);
            case "Deliver": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.quest.deliver", caption);
            case "Quests": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.quests", caption);
            case "Pets": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.pets", caption);
            case "HP": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.hp", caption);
            case "MP": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.mp", caption);
            // Hunt, Passive and PK each have their own key; the combined caption Hunt / Passive /
            // PK further down is a separate string with a key of its own, not built from these
            // three.
            case "Hunt": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.hunt", caption);
            case "Passive": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.passive", caption);
            case "PK": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.pk", caption);
            case "Target": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.target", caption);
            case "Loot": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.loot", caption);
            case "Empty": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.empty", caption);
            case "Character": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.character", caption);
            case "Activities": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.activities", caption);
            case "Social": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.social", caption);
            case "Customization": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.customization", caption);
            case "System": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.system", caption);
            // Exit options through Quit game are the captions of the leave-game prompt.
            case "Exit options": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.exit.options", caption);
            case "Leave the game?": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.leave.the.game", caption);
            case "Choose an action, or return to the game.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.choose.an.action.or.return.to.the.game", caption);
            // Cancel maps to plain ui.hud.cancel, so the exit prompt and any editor button asking
            // for Cancel share one translation.
            case "Cancel": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.cancel", caption);
            case "Log out": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.log.out", caption);
            case "Quit game": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.quit.game", caption);
            case "My pets": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.my.pets", caption);
            // The caption contains an embedded newline, so callers must pass it with exactly the
            // same line break to match.
            case "No summoned pets.\nSummon from Pet Book.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.no.summoned.pets.summon.from.inventory", caption);
            // Check In All and Check In are separate exact strings; Check In is not matched as a
            // prefix of the longer one.
            case "Check In All": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.check.in.all", caption);
            case "Check In": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.check.in", caption);
            // "+ Invite player" and "Invite player" are different captions with different keys,
            // one with the leading plus and one without.
            case "+ Invite player": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.add.invite.player", caption);
            case "Done": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.done", caption);
            case "Kick member?": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.kick.member", caption);
            case "Change leader?": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.change.leader", caption);
            // Leave takes ui.chat.leave from the chat strings instead of a ui.hud key, so that
            // chat translation also appears on this HUD label.
            case "Leave": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.leave", caption);
            case "Leave party?": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.leave.party", caption);
            // Captions holding {0} or {1} are looked up as unformatted templates; if names are
            // substituted before calling Text the match fails and the already formatted English
            // text is returned.
            case "Remove {0} from the party?": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.remove.0.from.the.party", caption);
            case "Make {0} the party leader? You become a member.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.make.0.the.party.leader.you.become.a.member", caption);
            case "You leave this party.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.you.leave.this.party", caption);
            case "Confirm": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.confirm", caption);
            // Connection reads from ui.settings, the same key the settings screen's label uses.
            case "Connection": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.connection", caption);
            // The constant is matched here like a literal; changing its text changes what callers
            // must pass, not the key.
            case ConnectionAskText: return ArmoryLocalizationHelper.LocalizeWithFallback("ui.connection.ask.text", caption);
            // Yes and Not now use ui.connection.ask keys as answers to the connection prompt; any
            // other HUD caption reading exactly Yes gets this same translation.
            case "Yes": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.connection.ask.yes", caption);
            case "Not now": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.connection.ask.notnow", caption);
            case "Invite player": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.invite.player", caption);
            case "Player name": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.player.name", caption);
            case "Send invite": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.send.invite", caption);
            case "Enter a player name.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.enter.a.player.name", caption);
            case "Guild": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.guild", caption);
            case "Party": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.party", caption);
            case "Trade": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.trade", caption);
            case "Duel": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.duel", caption);
            case "Join their party": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.join.their.party", caption);
            case "Wants to trade": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.wants.to.trade", caption);
            // The middle dot and brackets are part of the match, so a template built with a
            // different separator is not found.
            case "{0} members · [{1}] {2}": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.0.members.1.2", caption);
            case "Decline": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.decline", caption);
            case "Accept": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.accept", caption);
            // L{0} R{1} is matched as a template like the others, with both slots filled by the
            // caller after lookup.
            case "L{0} R{1}": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.l.0.r.1", caption);

            // Edit mode surface.
            case "Drag to move · Tap to resize": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.drag.resize.hint", caption);
            // Default through Reset item use ui.hud.editor keys, while Edit HUD, Move & resize,
            // Undo and Reset element below use plain ui.hud keys.
            case "Default": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.default", caption);
            case "Layouts": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layouts", caption);
            case "Reset item": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.reset.item", caption);
            case "Edit HUD": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.edit.hud", caption);
            case "Move & resize": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.move.resize", caption);
            case "Undo": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.undo", caption);
            case "Reset element": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.reset.element", caption);
            case "Both skill sets keep this slot position.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.both.skill.sets.keep.this.slot.position", caption);
            // The following captions name HUD elements as the editor lists them; each has its own
            // ui.hud.editor key.
            case "Player, currencies and HP/MP": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.player.currencies.and.hp.mp", caption);
            case "Minimap": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.minimap", caption);
            case "Combat mode": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.combat.mode", caption);
            case "Selected target health": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.selected.target.health", caption);
            case "Party members": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.party.members", caption);
            case "Party management": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.party.management", caption);
            case "Hide": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hide", caption);
            case "Invitations": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.invitations", caption);
            // Experience points at ui.autogen.Experience, outside the ui.hud tree and the only key
            // here with a capital letter.
            case "Experience": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.autogen.Experience", caption);
            case "Open chat": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.open.chat", caption);
            case "Quest task counters": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.quest.task.counters", caption);
            case "Quest tracker box": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.quest.tracker.box", caption);
            case "Movement": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.movement", caption);
            case "HP potion": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hp.potion", caption);
            case "MP potion": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.mp.potion", caption);
            // Skill 1 to Skill 6 each have a key; a caption such as Skill 7 would fall through and
            // come back unchanged.
            case "Skill 1": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.skill.1", caption);
            case "Skill 2": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.skill.2", caption);
            case "Skill 3": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.skill.3", caption);
            case "Skill 4": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.skill.4", caption);
            case "Skill 5": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.skill.5", caption);
            case "Skill 6": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.skill.6", caption);
            case "Swap skill set": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.swap.skill.set", caption);
            case "Closest target": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.closest.target", caption);
            case "Pick up loot": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.pick.up.loot", caption);
            case "Notifications": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.notifications", caption);
            case "HUD buttons": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.buttons", caption);
            case "Adjust": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.adjust", caption);
            // Joystick and D-pad come from ui.settings keys, while the preset names that follow
            // use ui.hud.preset keys.
            case "Joystick": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.joystick", caption);
            case "D-pad": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.d.pad", caption);
            case "Tap to walk": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.tap.to.walk", caption);
            case "Thumb": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.thumb", caption);
            case "Buttons": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.buttons", caption);
            case "Keyboard": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.keyboard", caption);
            case "Tap": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.tap", caption);
            case "Left hand": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.left.hand", caption);
            case "Two hands": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.two.hands", caption);
            case "Two rows": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.two.rows", caption);
            case "PC": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.preset.pc", caption);
            // This template keeps {0} for the movement type, which the caller fills in after
            // lookup.
            case "Presets change layout only. Movement: {0} (change it in Settings).": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.presets.layout.only.movement.0", caption);
            case "Hunt / Passive / PK": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.mode.choices", caption);
            case "HUD options": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.options", caption);
            case "Close": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.close", caption);
            case "Shortcuts": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.shortcuts", caption);
            case "Layout text": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.text", caption);
            case "Help": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.help", caption);
            case "Choose the menu buttons that appear on your HUD.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.shortcuts.description", caption);
            // Small, Normal and Large map to minimap size keys, so any other HUD caption using the
            // same word is translated as a minimap size.
            case "Small": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.minimap.small", caption);
            case "Normal": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.minimap.normal", caption);
            case "Large": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.minimap.large", caption);
            // These captions cover the layout copy, paste and import flow and its status messages.
            case "Copy a layout or paste a layout from another player.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.description", caption);
            case "Copy layout": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.copy", caption);
            case "Paste": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.paste", caption);
            case "Import": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.import", caption);
            case "Layout copied.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.copied", caption);
            case "Layout imported. Select Save to keep it.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.imported", caption);
            case "Paste a HUD layout first.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.empty", caption);
            // Each Invalid caption names a different rejection (JSON, version, element position or
            // size, shortcut selection) and has its own key.
            case "Invalid HUD layout JSON.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.invalid.json", caption);
            case "Invalid HUD layout or version.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.invalid.version", caption);
            case "Invalid HUD element position or size.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.invalid.element", caption);
            case "Invalid HUD shortcut selection.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.layout.invalid.shortcuts", caption);
            // The help text is matched in full, including the minus, multiplication-sign and
            // middle-dot characters, so any change to its English wording must be made at the call
            // site too.
            case "Drag an element to move it. − / + change its size. X / Y set its position. Undo reverses a change. Reset element restores its default. Save keeps the changes. Cancel discards changes. × hides the controls.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.help.instructions", caption);
            // Buff bar and the preview captions that follow map to ui.hud.editor and
            // ui.hud.editor.preview keys.
            case "Buff bar": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.buff.bar", caption);
            case "Player preview": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.player", caption);
            case "Target preview": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.target", caption);
            case "Party member preview": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.party.member", caption);
            case "Quest preview": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.quest", caption);
            case "Party invite": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.party.invite", caption);
            case "Invitation preview": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.invitation", caption);
            case "Notification preview": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.notification", caption);
            case "Minimap preview": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.minimap", caption);
            // Sample and Hero are preview captions whose keys name what they stand for in the
            // preview, an ability and a chat player, rather than the words themselves.
            case "Sample": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.ability", caption);
            case "Hero": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.chat.player", caption);
            case "This is a chat message preview.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.chat.message", caption);
            case "Move and resize this chat preview.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.preview.chat.move", caption);
            // The hint captions from here map to ui.hud.editor.hint keys.
            case "Return to the HUD editor. Keep these changes until Save or Cancel.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.close", caption);
            case "Pets appears during play only while a pet is summoned.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.pets", caption);
            case "Show this menu button on the HUD.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.shortcut", caption);
            case "Resize the minimap around its top-right corner.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.minimap.size", caption);
            case "Select, move or resize a HUD element.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.adjust", caption);
            case "Decrease this element size.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.smaller", caption);
            case "Increase this element size.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.bigger", caption);
            // The X and Y hints match the X / Y position fields named in the help text.
            case "Distance from the left safe edge.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.x", caption);
            case "Distance from the top safe edge.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.y", caption);
            case "Choose shortcuts, minimap size, or copy and paste a layout.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.options", caption);
            case "Undo the last editor change.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.undo", caption);
            case "Restore this element to its default position and size.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.reset", caption);
            case "Save this HUD layout and leave the editor.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.save", caption);
            case "Discard changes and leave the editor.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.hint.cancel", caption);
            // Save uses plain ui.hud.save, separate from the hint.save key that explains it.
            case "Save": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.save", caption);
            // The discard confirmation captions use ui.hud.editor.discard keys.
            case "Discard layout changes?": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.discard.question", caption);
            case "Keep editing": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.discard.keep", caption);
            case "Discard": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.editor.discard.confirm", caption);
            // Anything not listed, including already formatted text, is returned as given with no
            // lookup.
            default: return caption;
        }
    }
}
