/*
 * Lays out a setting's label, control and end item on one line when they fit, otherwise on two or
 * three stacked lines. MeasureOverride picks the mode and the label and control widths, storing
 * them in fields that ArrangeOverride places the children by. The end item is always right-aligned
 * at its natural width.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanlevan.Hub;

/// <summary>
/// One setting row: a label, a control, and an item at the end.
///
/// When the width allows, the three share one line. Otherwise the label and the end item share
/// the first line (or, when there is too little room, each takes a line of its own) and the
/// control goes on the line below.
/// </summary>
internal sealed class SettingRow : Panel
{
    /// <summary>
    /// Label width is 230 when the row width plus Indent reaches 650, else 150; Indent is then
    /// subtracted, with 80 as the floor.
    /// </summary>
    private const double WideLabel = 230;
    private const double NarrowLabel = 150;
    private const double ComfortableWidth = 650;
    private const double LineGap = 6;
    /// <summary>
    /// If the end item would leave less than this for the label, the end item takes a line of its
    /// own.
    /// </summary>
    private const double SmallestLabel = 100;

    private readonly FrameworkElement _label, _control, _end;
    private bool _oneLine, _endOnOwnLine;
    private double _labelWidth, _controlWidth;

    public SettingRow(FrameworkElement label, FrameworkElement control, FrameworkElement end)
    {
        _label = label;
        _control = control;
        _end = end;
        Children.Add(label);
        Children.Add(control);
        Children.Add(end);
    }

    /// <summary>
    /// A control with a finite MaxWidth can shrink, so only its MinWidth counts toward fitting one
    /// line.
    /// </summary>
    private bool ControlNarrows => !double.IsInfinity(_control.MaxWidth);
    public double Indent { get; set; }

    protected override Size MeasureOverride(Size available)
    {
        var free = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _end.Measure(free);
        var end = _end.DesiredSize.Width;

        double control;
        if (ControlNarrows) control = _control.MinWidth;
        else
        {
            _control.Measure(free);
            control = _control.DesiredSize.Width;
        }

        // With unbounded width and a non-negative Indent the row assumes just enough room for a
        // wide label, so the fit test below chooses one line.
        var total = double.IsInfinity(available.Width) ? WideLabel + control + end : available.Width;
        var wanted = (total + Indent >= ComfortableWidth ? WideLabel : NarrowLabel) - Indent;
        var label = Math.Max(80, wanted);
        // Example: width 600, Indent 0, end 40, control 200: 600 is under 650, so the label gets
        // 150; 150 + 200 + 40 = 390 fits, and the control's slot is 600 − 150 − 40 = 410. At width
        // 300 with a 250 control, 440 does not fit, but 300 − 40 = 260 is at least 100, so the end
        // item stays beside a 260-wide label.
        _oneLine = label + control + end <= total;
        _endOnOwnLine = !_oneLine && total - end < SmallestLabel;

        double height;
        if (_oneLine)
        {
            _labelWidth = label;
            _controlWidth = total - label - end;
            _label.Measure(new Size(_labelWidth, double.PositiveInfinity));
            _control.Measure(new Size(MeasureWidth(), double.PositiveInfinity));
            height = Math.Max(_label.DesiredSize.Height, Math.Max(_control.DesiredSize.Height, _end.DesiredSize.Height));
        }
        else
        {
            _labelWidth = _endOnOwnLine ? total : total - end;
            _controlWidth = total;
            _label.Measure(new Size(_labelWidth, double.PositiveInfinity));
            _control.Measure(new Size(MeasureWidth(), double.PositiveInfinity));
            height = _endOnOwnLine
                ? _label.DesiredSize.Height + LineGap + _end.DesiredSize.Height
                : Math.Max(_label.DesiredSize.Height, _end.DesiredSize.Height);
            height += LineGap + _control.DesiredSize.Height;
        }
        return new Size(total, height);
    }

    /// <summary>
    /// Reuses the mode and widths from the last measure pass, so it relies on MeasureOverride
    /// having run for this width.
    /// </summary>
    protected override Size ArrangeOverride(Size final)
    {
        var end = _end.DesiredSize.Width;
        if (_oneLine)
        {
            _label.Arrange(new Rect(0, 0, _labelWidth, final.Height));
            // The control may be narrower than its slot, leaving a gap before the end item.
            _control.Arrange(new Rect(_labelWidth, 0, ControlWidth(), final.Height));
            _end.Arrange(new Rect(final.Width - end, 0, end, final.Height));
            return final;
        }
        var top = 0.0;
        if (_endOnOwnLine)
        {
            _label.Arrange(new Rect(0, 0, final.Width, _label.DesiredSize.Height));
            top = _label.DesiredSize.Height + LineGap;
            _end.Arrange(new Rect(final.Width - end, top, end, _end.DesiredSize.Height));
            top += _end.DesiredSize.Height + LineGap;
        }
        else
        {
            var height = Math.Max(_label.DesiredSize.Height, _end.DesiredSize.Height);
            _label.Arrange(new Rect(0, 0, _labelWidth, height));
            _end.Arrange(new Rect(final.Width - end, 0, end, height));
            top = height + LineGap;
        }
        _control.Arrange(new Rect(0, top, ControlWidth(), _control.DesiredSize.Height));
        return final;
    }

    // A control that asked for a narrow width is never given a wider one.
    private double ControlWidth() => ControlNarrows
        ? Math.Min(_controlWidth, _control.MaxWidth)
        : Math.Min(_controlWidth, _control.DesiredSize.Width);

    private double MeasureWidth()
        => ControlNarrows ? Math.Min(_controlWidth, _control.MaxWidth) : _controlWidth;
}
