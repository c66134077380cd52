/*
 * Colors every "premium" and every word that starts with the Cyrillic "премиум" with a shared
 * vertical gold gradient. It can do this inside an existing TextBlock or in newly built content.
 * Both paths use one splitting routine that places brushed runs between plain runs.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Lanlevan.Core.Ui;

/// <summary>«Премиум» (в любой форме) и «premium» выводятся золотым градиентом.</summary>
public static partial class Gold
{
	/// <summary>
	/// The lookarounds reject a letter or digit on either side, so "premiums" or "xpremium" stay
	/// plain. The Cyrillic stem accepts any letter suffix, and case is ignored.
	/// </summary>
	[GeneratedRegex(@"(?<![\p{L}\p{N}])(?:premium|премиум\p{L}*)(?![\p{L}\p{N}])",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex Word();

	/// <summary>Простой путь: установить Text самому TextBlock — если слово есть, Inlines перестраивается,
	/// иначе текст ставится как обычный Text.</summary>
	public static void Set(TextBlock block, string? text)
	{
		// Text is always assigned first, so a block with no match keeps ordinary Text. The Inlines
		// are rebuilt only when the word is found.
		block.Text = text ?? "";
		if (string.IsNullOrEmpty(text) || !Word().IsMatch(text))
			return;
		block.Inlines.Clear();
		AddTo(block.Inlines, text);
	}

	/// <summary>Возвращает либо исходную строку (если слова нет),
	/// либо готовый TextBlock с Inlines. Вызывающий сам кладёт результат в Content.</summary>
	public static object? Content(string? text)
	{
		if (string.IsNullOrEmpty(text) || !Word().IsMatch(text))
			return text;
		var block = new TextBlock();
		AddTo(block.Inlines, text!);
		return block;
	}

	private static void AddTo(InlineCollection inlines, string text)
	{
		var at = 0;
		foreach (Match match in Word().Matches(text!))
		{
			if (match.Index > at)
				inlines.Add(new Run(text[at..match.Index]));
			// Every match gets the same brush instance, and the original casing is kept.
			inlines.Add(new Run(match.Value) { Foreground = Brush });
			at = match.Index + match.Length;
		}
		if (at < text!.Length)
			inlines.Add(new Run(text[at..]));
	}

	private static LinearGradientBrush MakeBrush()
	{
		var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
		g.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xE4, 0x72), 0));
		g.GradientStops.Add(new GradientStop(Color.FromRgb(0xD1, 0x9C, 0x4C), 0.5));
		g.GradientStops.Add(new GradientStop(Color.FromRgb(0xFB, 0xCD, 0x65), 1));
		// Freezing makes the shared brush read-only, so one instance can serve every run.
		g.Freeze();
		return g;
	}

	/// <summary>Золотой вертикальный градиент для выделенного слова.</summary>
	public static Brush Brush { get; } = MakeBrush();
}
