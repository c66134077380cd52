/*
 * Small helpers the main window's parts share: the watch card's status line, the custom effect's
 * name in the effect panel, secondary text, the dock mock's text and row icons, the blocks of a
 * pack description (paragraphs, code), a reward template in the current language, and the "no
 * reward" value of a reward option.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>The watch card's status line for the chosen pack (the watcher service may call from another thread).</summary>
    private void RefreshWatchStatus()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshWatchStatus);
            return;
        }
        if (_watchStatus is null) return;
        _watchStatus.Text = ChosenPack is { } pack ? _hub.Watchers.StatusOf(pack, _packProfile) ?? "" : "";
        _watchStatus.Visibility = _watchStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseCustomEditor() => CustomEditor.Visibility = Visibility.Collapsed;

    /// <summary>The effect panel's name: a custom key effect's name can be edited, others only shown.</summary>
    private void ShowEffectName(EffectDefinition effect)
    {
        bool editable = effect.Custom is { UsesFile: false };
        EsName.Text = effect.DisplayName;
        EsName.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
        EsTitle.Visibility = editable ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Renames the open custom effect when its name was changed.</summary>
    private void CommitEffectName()
    {
        if (_editing is not { Custom: { UsesFile: false } custom } effect || EsName.Visibility != Visibility.Visible) return;
        var name = EsName.Text.Trim();
        if (name.Length == 0 || name == effect.DisplayName) return;
        _hub.RenameCustomEffect(custom.Id, name);
    }

    /// <summary>A live choice's control at the setting's current value.</summary>
    private UIElement ApplyPack(Lanlevan.Hub.Widget.Packs.InstalledPack pack, string? profile, Lanlevan.Hub.Widget.Styles.StyleOption option, OptionSink apply)
    {
        var current = _hub.Packs.SettingsFor(pack, profile).TryGetValue(option.Key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
        return ChoiceControl(option, current, apply);
    }

    /// <summary>Text in the secondary colour.</summary>
    private TextBlock Secondary(string text, double size)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        return block;
    }

    /// <summary>A number or label of the dock mock.</summary>
    private static TextBlock DockSlotText(string text, Brush brush, bool bold, FontFamily font) => new()
    {
        Text = text, Foreground = brush, FontFamily = font, FontSize = 12,
        FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 0),
    };

    /// <summary>An icon resource drawn small in the text colour.</summary>
    private System.Windows.Shapes.Path IconShape(string resourceKey)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource(resourceKey), Width = 14, Height = 14, Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        };
        path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Text");
        return path;
    }

    /// <summary>A code block of a pack description, in the monospace font.</summary>
    private FrameworkElement DescriptionCode(string code)
    {
        var text = new TextBlock { Text = code, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        text.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        var block = new Border { Child = text, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 2, 0, 8), CornerRadius = new CornerRadius(6) };
        block.SetResourceReference(Border.BackgroundProperty, "Inactive");
        return block;
    }

    /// <summary>Lines of a pack description joined into one wrapped block of text.</summary>
    private FrameworkElement DescriptionLines(List<string> lines, double size, FontWeight weight, string brushKey)
    {
        var text = new TextBlock
        {
            Text = string.Join(" ", lines), FontSize = size, FontWeight = weight,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    /// <summary>A reward template with every multi-language text ({"English": …, "Russian": …}) put
    /// in the current language; an empty object when there is none.</summary>
    private static JsonElement Localized(JsonElement? template)
    {
        if (template is not { ValueKind: JsonValueKind.Object } value) return JsonSerializer.SerializeToElement(new { });
        var node = JsonNode.Parse(value.GetRawText());
        return JsonSerializer.SerializeToElement(InLanguage(node));

        static JsonNode? InLanguage(JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                if (obj.Count > 0 && obj.All(p => Enum.TryParse<Lanlevan.Core.Localization.Language>(p.Key, true, out _) && p.Value is JsonValue))
                {
                    var text = obj.FirstOrDefault(p => string.Equals(p.Key, Strings.Current.ToString(), StringComparison.OrdinalIgnoreCase)).Value
                        ?? obj.FirstOrDefault(p => string.Equals(p.Key, nameof(Lanlevan.Core.Localization.Language.English), StringComparison.OrdinalIgnoreCase)).Value
                        ?? obj.First().Value;
                    return JsonValue.Create(text?.ToString() ?? "");
                }
                var copy = new JsonObject();
                foreach (var (key, child) in obj) copy[key] = InLanguage(child?.DeepClone());
                return copy;
            }
            if (node is JsonArray array) return new JsonArray(array.Select(child => InLanguage(child?.DeepClone())).ToArray());
            return node;
        }
    }
}

/// <summary>Controls whose choices change while they are shown, made so screen readers keep
/// following them.</summary>
internal static class AccessibleChoice
{
    /// <summary>Builds the control and names it for assistive technology by the option's text (or key).</summary>
    public static UIElement Wire(string key, Lanlevan.Hub.Widget.Styles.LocalizedText text, Func<UIElement> build)
    {
        var control = build();
        System.Windows.Automation.AutomationProperties.SetAutomationId(control, key);
        System.Windows.Automation.AutomationProperties.SetName(control, text.Current.Length > 0 ? text.Current : key);
        return control;
    }
}

/// <summary>The list editor's fixed parts.</summary>
internal static class ListOption
{
    /// <summary>The most rows a list takes when the option names no limit.</summary>
    public const int MaxRows = 50;

    /// <summary>The Collapse entry that folds each row under its header.</summary>
    public const string Rows = "rows";
}
