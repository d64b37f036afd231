/*
 * Keeps one loading-status record per ObjectHelper. Each record is created on the first Get and
 * held weakly, so it lasts no longer than its owner. Text is stored as a function and evaluated on
 * every read, which lets localized messages follow the current language.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;
using UnityEngine.UI;
using Assets.SimpleLocalization;

/// Loading status shown on the front door, kept per ObjectHelper.
public sealed class FrontDoorLoad {
    // Keyed on the ObjectHelper, not a Scene.
    private static readonly ConditionalWeakTable<ObjectHelper, FrontDoorLoad> states = new ConditionalWeakTable<ObjectHelper, FrontDoorLoad>();
    private Func<string> status = () => "";

    public static FrontDoorLoad Get(ObjectHelper owner) {
        return states.GetOrCreateValue(owner);
    }

    public bool Visible;
    public bool IsError;
    public float Progress;
    public bool BarVisible = true;

    public string Text {
        get { return status() ?? ""; }
        set { string text = value; Write(() => text); }
    }

    public void Write(Func<string> resolve, bool error = false) {
        status = resolve;
        IsError = error;
    }

    public void WriteLocalized(string key, bool error = false, params object[] arguments) {
        // The key is localized at each read rather than here, so a language change shows up on the
        // next read.
        Write(() => string.Format(LocalizationManager.Localize(key), arguments), error);
    }

    public Func<string> Capture() {
        return status;
    }
}
