/*
 * Drives a modal breakdown panel whose UI Toolkit elements are looked up by name. Bind caches the
 * elements and wires a backdrop click to hide the modal and notify the caller. Show fills the
 * title and headline, rebuilds the label/value rows, sets the optional footer, and then displays
 * the modal on top. Visibility is the modal's inline display style, which Hide sets to None. Bind
 * must run before Show, or Show returns at once because the modal is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

public sealed class PlayerStatsBreakdownView
{
    private VisualElement _modal;
    private Label _title;
    private Label _headlineValue;
    private VisualElement _rows;
    private VisualElement _footer;
    private Label _footerLabel;
    private Label _footerValue;

    public Action RefreshText { get; set; }

    /// <summary>
    /// RefreshText is set by the caller and invoked here only while the modal is shown, so a hidden
    /// modal is not rebuilt on a language change.
    /// </summary>
    public void RefreshLanguage()
    {
        if (IsVisible)
            RefreshText?.Invoke();
    }

    public void Bind(VisualElement root, Action onClose)
    {
        // Any element missing from the tree leaves its field null, and every later use checks for
        // that.
        _modal = root.Q<VisualElement>("ps-breakdown-modal");
        _title = root.Q<Label>("ps-breakdown-title");
        _headlineValue = root.Q<Label>("ps-breakdown-value");
        _rows = root.Q<VisualElement>("ps-breakdown-rows");
        _footer = root.Q<VisualElement>("ps-breakdown-footer");
        _footerLabel = root.Q<Label>("ps-breakdown-max-label");
        _footerValue = root.Q<Label>("ps-breakdown-max-value");

        // Hide runs before onClose, so the callback already sees IsVisible as false.
        root.Q<VisualElement>("ps-breakdown-backdrop")?.RegisterCallback<ClickEvent>(_ =>
        {
            Hide();
            onClose?.Invoke();
        });
    }

    /// <summary>
    /// Only an inline display of Flex counts as visible; an unbound modal or one never shown
    /// reports false.
    /// </summary>
    public bool IsVisible => _modal != null && _modal.style.display == DisplayStyle.Flex;

    public void Show(string title, string headlineValue, IReadOnlyList<(string Label, string Value)> rows,
        (string Label, string Value)? footer)
    {
        if (_modal == null)
            return;

        if (_title != null) _title.text = title;
        if (_headlineValue != null) _headlineValue.text = headlineValue;

        // Rows are rebuilt from scratch on each call, and a null rows list leaves the container
        // empty.
        _rows?.Clear();
        if (_rows != null && rows != null)
        {
            foreach (var row in rows)
            {
                var rowElement = new VisualElement();
                rowElement.AddToClassList("ll-tooltip-card__row");
                // A 19-character value gets the wide class and an 18-character one does not;
                // SizeValue skips text measuring for wide rows.
                rowElement.EnableInClassList("ll-tooltip-card__row--wide",
                    row.Value != null && row.Value.Length > 18);

                var label = new Label(row.Label);
                label.AddToClassList("ll-tooltip-card__label");

                var valueElement = new Label(row.Value);
                valueElement.AddToClassList("ll-tooltip-card__value");

                rowElement.Add(label);
                rowElement.Add(valueElement);
                _rows.Add(rowElement);

                // Resize the value whenever its layout changes.
                valueElement.RegisterCallback<GeometryChangedEvent>(_ => SizeValue(valueElement));
                // This call may return early while the font size is unresolved; the
                // GeometryChangedEvent callback sizes the value again after layout.
                SizeValue(valueElement);
            }
        }

        // The footer shows only when it is present and its value is non-empty, but both labels are
        // still assigned, with nulls turned into empty strings.
        var hasFooter = footer.HasValue && !string.IsNullOrEmpty(footer.Value.Value);
        if (_footer != null)
            _footer.style.display = hasFooter ? DisplayStyle.Flex : DisplayStyle.None;
        if (_footerLabel != null)
            _footerLabel.text = (footer.HasValue ? footer.Value.Label : null) ?? string.Empty;
        if (_footerValue != null)
            _footerValue.text = (footer.HasValue ? footer.Value.Value : null) ?? string.Empty;

        // BringToFront moves the modal last among its siblings so it draws over them.
        _modal.BringToFront();
        _modal.style.display = DisplayStyle.Flex;
    }

    // CSS min-width does not hug the text width, so measure the text and
    // size the card value from it once the font size has resolved.
    private static void SizeValue(Label value)
    {
        // Wide rows reset min-width to 0 so the row's own layout governs the long value.
        if (value.parent != null && value.parent.ClassListContains("ll-tooltip-card__row--wide"))
        {
            value.style.minWidth = 0f;
            return;
        }

        // A font size of 0 or less means the style has not resolved yet, so min-width is left for
        // a later geometry change.
        if (value.resolvedStyle.fontSize <= 0f)
            return;

        // Undefined measure modes give the natural text size with no width or height limit.
        var textWidth = value.MeasureTextSize(value.text, 0f, VisualElement.MeasureMode.Undefined,
            0f, VisualElement.MeasureMode.Undefined).x;
        if (float.IsNaN(textWidth) || float.IsInfinity(textWidth))
            return;

        var style = value.resolvedStyle;
        // Example: a 42.3 px text width with 4 px padding on each side and 1 px borders gives
        // Ceil(52.3), a min-width of 53.
        value.style.minWidth = UnityEngine.Mathf.Ceil(textWidth + style.paddingLeft +
            style.paddingRight + style.borderLeftWidth + style.borderRightWidth);
    }

    public void Hide()
    {
        if (_modal != null)
            _modal.style.display = DisplayStyle.None;
    }
}
