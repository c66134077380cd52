/*
 * Attached property that rebuilds a TextBlock's Inlines whenever its value changes, splitting the
 * text around a lazy double-bracket pattern into plain runs and accented runs.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Lanlevan.Core.Ui;

/// <summary>Текст с маркерами `[[…]]`: сами скобки не показываются, а текст внутри подсвечивается
/// акцентным цветом. Текст без маркеров остаётся как есть.</summary>
public static partial class Emphasis {
	/// <summary>Текст с маркерами `[[ключевое слово]]`.</summary>
	public static readonly DependencyProperty TextProperty =
		DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Emphasis),
			new PropertyMetadata(null, OnTextChanged));

	public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);

	public static void SetText(DependencyObject o, string value) => o.SetValue(TextProperty, value);

	static Brush Stressed => Palette.Get("TextStressed");

	[GeneratedRegex(@"\[\[(.+?)\]\]")]
	private static partial Regex Marker();

	private static void OnTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
	{
		if (o is not TextBlock t)
			return;
		// Clearing first makes each new value replace the previous runs. A null value becomes
		// empty text, which leaves no runs at all.
		t.Inlines.Clear();
		var text = e.NewValue as string ?? "";
		var at = 0;
		foreach (Match match in Marker().Matches(text))
		{
			if (match.Index > at)
				t.Inlines.Add(new Run(text[at..match.Index]));
			t.Inlines.Add(new Run(match.Groups[1].Value) { Foreground = Stressed });
			// For "a [[b]] c" the match starts at 2 with length 5, giving plain "a " and accented
			// "b". The position then becomes 7, and " c" is added as the tail.
			at = match.Index + match.Length;
		}
		if (at < text.Length)
			t.Inlines.Add(new Run(text[at..]));
	}
}
