/*
 * Nested view types behind the main window build reward previews and feed the preset, theme, slot,
 * target and effect lists. A reward draft goes to RewardPreview.Show, which paints a Tile, formats
 * the cost and limits, and adds one chip per active limit. ThemeCardInfo and SlotCard are
 * immutable init-only records whose precomputed Visibility values suit binding. EffectTile works
 * out its game and user icons once, when it is built, so a later change to the effect does not
 * update them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Lanlevan.Core;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Targeting;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;



public partial class MainWindow : Window
{
    public sealed partial record PresetChoice
    {
    }

    /// <summary>
    /// One row of the preset list; IsActive and IsSelected are separate flags, so a row can be
    /// selected without being the active preset.
    /// </summary>
    public sealed record PresetRow(string Key, string Name, string Note, bool IsActive, bool IsSelected);

    /// <summary>
    /// A square coloured tile whose icon fills 72% of the side, with corners scaled to the size: a
    /// size of 60 gives a 43.2 image and Palette.Corner(12).
    /// </summary>
    private sealed class Tile
    {
        public Border Root { get; }
        private readonly Image? _image;
        private readonly double _size;

        public Tile(double size)
        {
            _size = size;
            Root = new Border { Width = size, Height = size, CornerRadius = Palette.Corner(size / 5.0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            _image = new Image { Width = size * 0.72, Height = size * 0.72, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
            Root.Child = _image;
        }


        public void Set(string? colour, string? image)
        {
            // Purple is the fallback when ParseColour yields no colour, and DefaultRewardImage
            // when no image is given; if building the Uri or bitmap throws, the icon is cleared
            // and the coloured tile still shows.
            Root.Background = new SolidColorBrush(ParseColour(colour) ?? Color.FromRgb(145, 71, 255));
            try { _image!.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(image ?? DefaultRewardImage)); }
            catch (Exception) { _image!.Source = null; }
        }
    }

    /// <summary>
    /// A vertical stack of tile, cost, title, prompt and limit chips, built once and refilled by
    /// Show for each draft.
    /// </summary>
    private sealed class RewardPreview
    {
        public StackPanel Root { get; }
        private readonly Tile _tile;
        private readonly TextBlock _cost, _heading, _prompt;
        private readonly WrapPanel _facts;
        public RewardPreview()
        {
            Root = new StackPanel();
            _tile = new Tile(TileHeight);
            _cost = new TextBlock { FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            _heading = new TextBlock { FontSize = 17, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            _prompt = new TextBlock { FontSize = 12.5, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            _facts = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
            _tile.Root.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            Root.Children.Add(_tile.Root); Root.Children.Add(_cost); Root.Children.Add(_heading);
            // A resource reference rather than a fixed brush, so the prompt re-colours when the
            // TextSecondary resource changes.
            _prompt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            Root.Children.Add(_prompt); Root.Children.Add(_facts);
        }

        /// <summary>
        /// Empty mode dims the tile to 0.45, hides the cost and shows hint texts instead of the
        /// draft's own. The cost is clamped at zero and grouped by the current culture: -5 gives "◈
        /// 0" and 12500 gives "◈ 12,500" in English.
        /// </summary>
        public void Show(RewardDraft draft, string? image, bool empty = false)
        {
            _tile.Set(draft.Color, image);
            _tile.Root.Opacity = empty ? 0.45 : 1;
            _cost.Text = empty ? "" : "◈ " + Math.Max(0, draft.Cost).ToString("N0");
            _cost.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            _heading.Text = empty ? Strings.Get("reward.noneChosen") : (draft.Title.Length > 0 ? draft.Title : Strings.Get("reward.untitled"));
            _prompt.Text = empty ? Strings.Get("reward.noneChosenHint") : draft.Prompt;
            // Chips are cleared before the empty return, so no chips from an earlier draft stay
            // behind.
            _facts.Children.Clear();
            if (empty) return;

            void Fact(string text)
            {
                var chip = new Border
                {
                    CornerRadius = Palette.Corner(5),
                    Padding = new Thickness(7, 2, 7, 3),
                    Margin = new Thickness(3, 0, 3, 6),
                    Child = new TextBlock { Text = text, FontSize = 11 },
                };
                chip.SetResourceReference(Border.BackgroundProperty, "Highlight"); _facts.Children.Add(chip);
            }

            // The input chip always appears, in one of two wordings. Limit chips appear only for
            // positive values, so zero means no limit. The queue and hidden chips appear when
            // SkipQueue or Enabled is false.
            Fact(Strings.Get(draft.Input ? "reward.fact.input" : "reward.fact.noInput"));
            if (draft.Cooldown > 0) Fact(string.Format(Strings.Get("reward.fact.cooldown"), FormatClock(draft.Cooldown)));
            if (draft.MaxPerStream > 0) Fact(string.Format(Strings.Get("reward.fact.maxStream"), draft.MaxPerStream));
            if (draft.MaxPerUser > 0) Fact(string.Format(Strings.Get("reward.fact.maxUser"), draft.MaxPerUser));
            if (!draft.SkipQueue) Fact(Strings.Get("reward.fact.queue"));
            if (!draft.Enabled) Fact(Strings.Get("reward.fact.hidden"));
        }
    }

    /// <summary>
    /// A theme card's state. Pick is required, while Install and Remove are optional; Update, when
    /// set, holds a version number.
    /// </summary>
    private sealed record ThemeCardInfo(string Name, string Blurb, System.Windows.Media.Brush Picture)
    {
        public bool BuiltIn { get; init; }
        public string Author { get; init; } = "";
        public string AuthorUrl { get; init; } = "";
        public int Version { get; init; } = 1;
        public bool Premium { get; init; }
        public bool Installed { get; init; }
        public int? Update { get; init; }
        public bool Loading { get; init; }
        public bool Chosen { get; init; }
        public required Action Pick { get; init; }
        public Action? Install { get; init; }
        public Action? Remove { get; init; }
    }
    /// <summary>
    /// Draws a bitmap over an element at its native pixel size: 300 pixels at a 1.5 scale take 200
    /// units, so each bitmap pixel lands on one device pixel.
    /// </summary>
    private sealed class PictureAdorner : Adorner
    {
        private BitmapSource _picture;
        public PictureAdorner(UIElement on, BitmapSource picture) : base(on) { _picture = picture; }
        protected override void OnRender(DrawingContext drawing)
        {
            var dpi = VisualTreeHelper.GetDpi(this);   // a device-pixel surface, not one a DPI scaling can stretch out of focus
            drawing.DrawImage(_picture, new Rect(0, 0, _picture.PixelWidth / dpi.DpiScaleX, _picture.PixelHeight / dpi.DpiScaleY));
        }
    }


    /// <summary>
    /// A connection slot card, or with IsAdd the card that adds a slot. The visibility properties
    /// flip between the two layouts, and a streamer slot hides its pairing part.
    /// </summary>
    private sealed class SlotCard
    {
        public required int SlotNumber { get; init; }
        public bool IsAdd { get; init; }
        public bool IsStreamer { get; init; }

        public Visibility AddVisibility => IsAdd ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SlotVisibility => IsAdd ? Visibility.Collapsed : Visibility.Visible;
        public Visibility PairingVisibility => IsStreamer ? Visibility.Collapsed : Visibility.Visible;

        public string Name { get; init; } = "";
        public string DefaultName { get; init; } = "";
        public string StatusText { get; init; } = "";
        public SolidColorBrush ColourBrush { get; init; } = new(Colors.Gray);
        public Brush StatusBrush { get; init; } = Brushes.Gray;
        public string CodeDisplay { get; init; } = "";
        public string RevealLabel { get; init; } = "";
    }
    /// <summary>
    /// Pairs a target slot with the name shown in the target choice.
    /// </summary>
    public sealed record TargetOption(TargetSlot Slot, string Name);

    public sealed partial class EffectTile(EffectDefinition? effect, System.Windows.Media.Geometry? icon, bool enabled) : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// A placeholder tile with no effect and no icon. It is always enabled and carries only the
        /// group that a new effect would join.
        /// </summary>
        public static EffectTile Adder(EffectGroup group) => new(null, null, true) { AddGroup = group };
        /// <summary>
        /// Starts from the constructor's enabled value.
        /// </summary>
        private bool _enabled = enabled;

        public EffectDefinition? Effect { get; } = effect;
        public System.Windows.Media.Geometry? Icon { get; } = icon;
        /// <summary>
        /// Worked out once from the effect's game; with no effect it is given a null game.
        /// </summary>
        public System.Windows.Media.Geometry? GameIcon { get; } = EffectIcons.Game(effect?.Game);
        /// <summary>
        /// The user icon is set only when the effect has custom content, by the same test as
        /// IsCustom.
        /// </summary>
        public System.Windows.Media.Geometry? UserIcon { get; } = effect?.Custom is null ? null : EffectIcons.User();
        public bool IsCustom => Effect?.Custom is not null;
    }
}
