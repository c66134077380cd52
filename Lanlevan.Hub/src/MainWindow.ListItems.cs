/*
 * Declares the nested item types the window's effect and settings lists show, each pairing data
 * with a display name. Effect tiles raise a change notification when their enabled flag flips, and
 * sections hold lists of them under a title and icon.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Voice;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    public sealed partial class EffectTile : INotifyPropertyChanged
    {
        /// <summary>The trailing "add" tile of a group carries no effect.</summary>
        public bool IsAdd => Effect is null;

        public EffectGroup AddGroup { get; private init; }

        /// <summary>
        /// A tile without an effect, such as the add tile, shows an empty name instead of null.
        /// </summary>
        public string DisplayName => Effect?.DisplayName ?? "";

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Returning on equal values means bindings are notified only on a real change.
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed record EffectSection(string Title, Geometry Icon, List<EffectTile> Tiles);

    public sealed record EffectChoice(string Id, string Name);

    private sealed record LanguageOption(Language Language, string Name);

    private sealed record EngineOption(SpeechEngine Engine, string Name)
    {
        /// <summary>
        /// A list shown without a template or display path calls ToString, so it shows Name.
        /// </summary>
        public override string ToString() => Name;
    }
}
