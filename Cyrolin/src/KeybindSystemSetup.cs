using UnityEngine;
using UnityEngine.UIElements;
using System.Reflection;

/// <summary>
/// A simple setup component that can be added to any GameObject to ensure
/// KeyBindManager is properly initialized, especially in StartMenuScene.
/// Simply attach this component and assign the UXML asset in the Inspector.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class KeybindSystemSetup : MonoBehaviour
{
    /// <summary>
    /// The controller reads this asset only if the reflection below finds its private field.
    /// Leaving it empty keeps whatever the controller already holds.
    /// </summary>
    [Header("UI Assets")]
    [Tooltip("The KeybindSettings.uxml VisualTreeAsset")]
    [SerializeField] private VisualTreeAsset keybindSettingsAsset;

    private void Awake()
    {
        // Ensure KeyBindManager exists
        if (KeyBindManager.Instance == null)
        {
            // Both managers are added to this same GameObject, so their lifetime is tied to it.
            gameObject.AddComponent<KeyBindManager>();
        }

        // Ensure KeybindSettingsController exists
        if (KeybindSettingsController.Instance == null)
        {
            KeybindSettingsController controller = gameObject.AddComponent<KeybindSettingsController>();

            // Set required references using reflection
            FieldInfo docField = typeof(KeybindSettingsController).GetField("uiDocument",
                BindingFlags.Instance | BindingFlags.NonPublic);

            // The field names are matched as plain strings. If a field is renamed in
            // KeybindSettingsController, GetField returns null and the assignment is silently
            // skipped.
            FieldInfo assetField = typeof(KeybindSettingsController).GetField("keybindSettingsAsset",
                BindingFlags.Instance | BindingFlags.NonPublic);

            // Set our references
            if (docField != null)
                docField.SetValue(controller, GetComponent<UIDocument>());

            if (assetField != null && keybindSettingsAsset != null)
                assetField.SetValue(controller, keybindSettingsAsset);
        }
    }
}
