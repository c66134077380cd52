/*
 * The custom effect editor. The "+" tile of a section opens it with the actions whose effects land
 * in that section; it keeps a draft of the new effect (the action, its key or the two keys of a
 * swap, its sound or media file) and Save adds the draft through the hub, which reloads the tab
 * when it changes. A custom effect is renamed in its settings panel (EsName) and deleted from
 * there.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Screen;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>The effect the open editor makes.</summary>
    private CustomEffect _customDraft = new();

    /// <summary>The length a new effect starts with, and takes when its box holds no number.</summary>
    private const int CustomSeconds = 10;

    /// <summary>Opens the editor empty, offering the actions whose effects are listed under <paramref name="group"/>.</summary>
    private void OpenCustomEditor(EffectGroup group)
    {
        _customDraft = new CustomEffect();
        CeName.Text = CeStatus.Text = "";
        CeSeconds.Text = CustomSeconds.ToString();
        CeAction.ItemsSource = Enum.GetValues<CustomAction>()
            .Where(action => EffectCatalog.GroupOf(new CustomEffect { Action = action }.ToDefinition()) == group)
            .Select(action => new CustomActionChoice(action, Strings.Get($"custom.action.{action}")))
            .ToList();
        // Selecting the first action fills the fields through OnCustomActionChanged.
        CeAction.SelectedIndex = 0;
        CustomEditor.Visibility = Visibility.Visible;
    }

    private void OnCustomActionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CeAction.SelectedItem is not CustomActionChoice choice) return;
        _customDraft.Action = choice.Action;
        // A mouse button chosen for a press or a disable is no key for the other actions.
        if (KeyNames.IsMouse(_customDraft.Key) && !CustomMouseAllowed) _customDraft.Key = 0;
        ShowCustomDraft();
    }

    /// <summary>Shows the fields the draft's action takes, with the keys and the file chosen so far.</summary>
    private void ShowCustomDraft()
    {
        var draft = _customDraft;
        CeKeyRow.Visibility = draft.UsesFile ? Visibility.Collapsed : Visibility.Visible;
        CeKey2.Visibility = draft.Action == CustomAction.SwapKeys ? Visibility.Visible : Visibility.Collapsed;
        CeFileRow.Visibility = draft.UsesFile ? Visibility.Visible : Visibility.Collapsed;
        CeSecondsRow.Visibility = draft.IsInstant ? Visibility.Collapsed : Visibility.Visible;
        CeKey.Content = CustomKeyText(draft.Key);
        CeKey2.Content = CustomKeyText(draft.Key2);
        CeFile.Content = draft.SoundFile is { } file ? Path.GetFileName(file) : Strings.Get("bind.none");
    }

    private static string CustomKeyText(int key) => key == 0 ? Strings.Get("bind.none") : KeyNames.Label(key);

    /// <summary>Only a press or a disable may take a mouse button.</summary>
    private bool CustomMouseAllowed => _customDraft.Action is CustomAction.PressKey or CustomAction.DisableKey;

    /// <summary>Captures the key (or a swap's second key) the way a pack setting's key is captured, but
    /// a modifier pressed alone is the key, and a press or a disable takes a mouse button pressed on it.</summary>
    private void OnCustomKeyClick(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        BeginCapture(button, key =>
        {
            var code = KeyNames.Normalise(KeyInterop.VirtualKeyFromKey(key));
            if (button == CeKey2) _customDraft.Key2 = code;
            else _customDraft.Key = code;
        }, () => button.Content = CustomKeyText(button == CeKey2 ? _customDraft.Key2 : _customDraft.Key), modifierAlone: true,
            onMouse: button == CeKey && CustomMouseAllowed ? mouse => _customDraft.Key = mouse switch
            {
                MouseButton.Left => KeyNames.MouseLeft,
                MouseButton.Right => KeyNames.MouseRight,
                MouseButton.Middle => KeyNames.MouseMiddle,
                MouseButton.XButton1 => KeyNames.MouseBack,
                _ => KeyNames.MouseForward,
            } : null);
    }

    /// <summary>Picks the sound, or the picture or video, the draft plays.</summary>
    private void OnCustomFileClick(object sender, RoutedEventArgs e)
    {
        IEnumerable<string> extensions = _customDraft.IsMedia ? MediaSource.Extensions : EffectFiles.SoundExtensions;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Strings.Get($"custom.action.{_customDraft.Action}") + " (" + string.Join(", ", extensions) + ")|"
                     + string.Join(";", extensions.Select(extension => "*" + extension)),
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        _customDraft.SoundFile = dialog.FileName;
        ShowCustomDraft();
    }

    /// <summary>Adds the draft: a sound is copied in first; a duplicate is named and its settings shown.</summary>
    private void OnCustomSaveClick(object sender, RoutedEventArgs e)
    {
        var draft = _customDraft;
        bool swap = draft.Action == CustomAction.SwapKeys;
        bool ready = draft.UsesFile ? draft.SoundFile is not null
            : draft.Key != 0 && (!swap || (draft.Key2 != 0 && draft.Key2 != draft.Key));
        if (!ready)
        {
            CeStatus.Text = Strings.Get("custom.missing");
            return;
        }
        draft.Name = CeName.Text.Trim() is { Length: > 0 } name ? name : null;
        if (!swap) draft.Key2 = 0;
        // Digits only, as the cooldown box reads them; a press takes no time.
        draft.Seconds = draft.IsInstant ? 0
            : int.TryParse(new string(CeSeconds.Text.Where(char.IsDigit).ToArray()), out var seconds)
                ? Math.Clamp(seconds, 1, CustomEffect.MaxSeconds) : CustomSeconds;
        try
        {
            if (draft.IsSound) draft.SoundFile = HubService.ImportSound(draft.SoundFile!);
        }
        catch (Exception ex)
        {
            CeStatus.Text = ex.Message;
            return;
        }
        var effect = _hub.AddCustomEffect(draft, out var existed);
        CloseCustomEditor();
        if (!existed) return;
        Alert.Show(this, Strings.Get("custom.add"), string.Format(Strings.Get("custom.exists"), effect.NameIn(Strings.Current)));
        if (EffectSections.ItemsSource is List<EffectSection> sections
            && sections.SelectMany(section => section.Tiles).FirstOrDefault(tile => tile.Effect?.Id == effect.Id) is { } existing)
            OpenEffectSettings(existing);
    }

    private void OnCustomEditorCloseClick(object sender, RoutedEventArgs e) => CloseCustomEditor();

    private void OnCustomEditorBackdropClick(object sender, MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, CustomEditor)) CloseCustomEditor();
    }

    /// <summary>Deletes the custom effect whose settings are open, once the user agrees.</summary>
    private void OnEffectDeleteClick(object sender, RoutedEventArgs e)
    {
        if (_editing is not { Custom: { } custom } effect) return;
        if (!Alert.Ask(this, Strings.Get("custom.delete"), string.Format(Strings.Get("custom.deleteAsk"), effect.DisplayName),
                Strings.Get("custom.delete"), Strings.Get("alert.no"), AlertKind.Warning)) return;
        // The panel's pending edits are written before the delete forgets the effect's settings.
        CloseEffectSettings();
        _hub.DeleteCustomEffect(custom.Id);
    }
}
