/*
 * Supplies the application logo as an image and as raw bytes, loaded lazily on the first read of
 * Source or Bytes. The first load uses the disk cache, falls back to the bundled resource, and
 * then starts one background download. A download that decodes and differs from the current logo
 * replaces it, is written to the cache and is announced. Premium and Light only choose which image
 * the themed and title properties return, drawing on bundled variants that are read once on
 * demand. Change notices go through the static StaticPropertyChanged event that WPF bindings to
 * static properties listen to, and are raised through the UI dispatcher.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lanlevan.Core.Updates;

namespace Lanlevan.Core.Ui;

/// <summary>
/// Логотип: вшитый файл, кэш на диске и фоновое обновление по <see cref="Url"/>. При запуске одна попытка:
/// <see cref="BundledOnly"/> → вшитый файл, иначе → кэш (или вшитый файл) и обновление.
/// Варианты: <c>logo-premium.png</c> для заголовка при <see cref="Premium"/> и <c>logo-dark.png</c> при <see cref="Light"/>.
/// </summary>
public static class Logo
{
	public const string Url = "https://lanlevan.example/logo.png";
	private const string Bundled = "pack://application:,,,/Assets/logo.png";
	private const string BundledPremium = "pack://application:,,,/Assets/logo-premium.png";
	private const string BundledDark = "pack://application:,,,/Assets/logo-dark.png";

	/// <summary>
	/// The cache file sits under the user's local application data folder.
	/// </summary>
	private static readonly string CacheFile = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanlevan", "cache", "logo.png");

	// Загрузка идёт и в фоне — начальная загрузка и замена логотипа выполняются под этой блокировкой.
	private static readonly object Gate = new();
	/// <summary>
	/// Starts as an empty array, so Bytes returns an empty array rather than null when no source
	/// decodes.
	/// </summary>
	private static byte[] _bytes = Array.Empty<byte>();
	private static bool _premium;
	/// <summary>
	/// These flags record that a lookup was attempted, separately from whether it found anything. A
	/// missing variant is therefore looked up only once and then stays null.
	/// </summary>
	private static bool _premiumLoaded, _darkLoaded;
	private static (ImageSource Image, byte[] Bytes)? _premiumLogo, _darkLogo;
	private static bool _light;
	private static ImageSource? _source;
	/// <summary>
	/// Set once under the lock, so the startup load and the background refresh run at most once per
	/// process.
	/// </summary>
	private static bool _started;

	/// <summary>Только вшитый логотип — без кэша и без обновления из сети. Проверяется в <see cref="EnsureLoaded"/>.</summary>
	public static bool BundledOnly { get; set; }

	public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

	/// <summary>Возникает, когда логотип обновился из сети.</summary>
	public static event Action? Changed;

	/// <summary>
	/// Reading this property triggers the one-time load, so the first binding or call pays for the
	/// disk read.
	/// </summary>
	public static ImageSource? Source
	{
		get
		{
			EnsureLoaded();
			return _source;
		}
	}

	/// <summary>Премиум — заголовок показывает <c>logo-premium.png</c> через <see cref="TitleSource"/>. На остальное не действует.</summary>
	public static bool Premium
	{
		get => _premium;
		set
		{
			// Returning early when the value is unchanged avoids a needless title notice.
			if (_premium == value)
				return;
			_premium = value;
			AnnounceTitle();
		}
	}

	/// <summary>Светлая тема — <see cref="ThemedSource"/> и <see cref="TitleSource"/> берут <c>logo-dark.png</c>. <see cref="Source"/> не меняется.</summary>
	public static bool Light
	{
		get => _light;
		set
		{
			if (_light == value)
				return;
			_light = value;
			OnUi(() =>
			{
				StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ThemedSource)));
				StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(TitleSource)));
			});
		}
	}

	/// <summary>В светлой теме — <c>logo-dark.png</c>, если он есть, иначе <see cref="Source"/>.</summary>
	public static ImageSource ThemedSource => _light && DarkLogo is { } dark ? dark.Image : Source!;

	/// <summary>Картинка заголовка — <c>logo-premium.png</c>, когда задан <see cref="Premium"/> и файл есть, иначе <see cref="ThemedSource"/>.</summary>
	public static ImageSource TitleSource => _premium && PremiumLogo is { } p ? p.Image : ThemedSource;

	/// <summary>Байты <see cref="TitleSource"/>.</summary>
	public static byte[] TitleBytes
	{
		get
		{
			if (_premium && PremiumLogo is { } p)
				return p.Bytes;
			// Follows the same order as TitleSource: premium first, then dark in the light theme,
			// then the main logo. This keeps the bytes matching the image shown in the title.
			return _light && DarkLogo is { } d ? d.Bytes : Bytes;
		}
	}

	/// <summary>Вшитый <c>logo-dark.png</c>, читается один раз.</summary>
	private static (ImageSource Image, byte[] Bytes)? DarkLogo
	{
		get
		{
			if (!_darkLoaded)
			{
				// The flag is set before reading, so a missing or undecodable resource is never
				// retried.
				_darkLoaded = true;
				var bytes = ReadBundled(BundledDark);
				if (Decode(bytes) is { } image)
					_darkLogo = (image, bytes);
			}
			return _darkLogo;
		}
	}

	/// <summary>Вшитый <c>logo-premium.png</c>, читается один раз.</summary>
	private static (ImageSource Image, byte[] Bytes)? PremiumLogo
	{
		get
		{
			if (!_premiumLoaded)
			{
				_premiumLoaded = true;
				var bytes = ReadBundled(BundledPremium);
				if (Decode(bytes) is { } image)
					_premiumLogo = (image, bytes);
			}
			return _premiumLogo;
		}
	}

	/// <summary>Привязка к <see cref="Source"/>.</summary>
	public static Binding Binding() => new() { Path = new PropertyPath($"({0})", typeof(Logo).GetProperty(nameof(Source))) };

	/// <summary>Привязка к <see cref="ThemedSource"/>.</summary>
	public static Binding ThemedBinding() => new() { Path = new PropertyPath($"({0})", typeof(Logo).GetProperty(nameof(ThemedSource))) };

	/// <summary>Привязка к <see cref="TitleSource"/>.</summary>
	public static Binding TitleBinding() => new() { Path = new PropertyPath($"({0})", typeof(Logo).GetProperty(nameof(TitleSource))) };

	public static byte[] Bytes
	{
		get
		{
			EnsureLoaded();
			return _bytes;
		}
	}

	private static void EnsureLoaded()
	{
		lock (Gate)
		{
			if (_started)
				return;
			_started = true;
			// Только вшитый файл — без кэша и без обновления.
			if (BundledOnly)
			{
				TryUse(ReadBundled(Bundled));
				return;
			}
			// A cache file that is missing, unreadable or not a decodable image falls back to the
			// bundled logo.
			if (!TryUse(ReadCache()))
				TryUse(ReadBundled(Bundled));
		}
		// The refresh starts outside the lock, and only on the first call. The BundledOnly path
		// returns inside the lock and never reaches this line.
		_ = Task.Run(RefreshAsync);
	}

	private static async Task RefreshAsync()
	{
		try
		{
			using var http = DownloadClient.Create();
			// Sending the request and reading the body share one 20-second limit. Timeouts and
			// network errors end in the catch and leave the current logo in place.
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
			using var request = DownloadClient.Request(HttpMethod.Get, Url);
			using var response = await http.SendAsync(request, cts.Token);
			if (!response.IsSuccessStatusCode)
				return;
			var fresh = await response.Content.ReadAsByteArrayAsync(cts.Token);
			lock (Gate)
			{
				// Identical bytes or an undecodable download change nothing, and the cache write
				// and announcement are skipped.
				if (fresh.AsSpan().SequenceEqual(_bytes) || !TryUse(fresh))
					return;
			}
			WriteCache(fresh);
			Announce();
		}
		catch (Exception)
		{
			// no network / no luck
		}
	}

	private static bool TryUse(byte[] bytes)
	{
		var image = Decode(bytes);
		if (image == null)
			return false;
		_bytes = bytes;
		_source = image;
		return true;
	}

	private static BitmapSource? Decode(byte[] bytes)
	{
		// Null input, or input of eight bytes or fewer, is rejected without decoding.
		if (bytes == null || bytes.Length <= 8)
			return null;
		try
		{
			var image = new BitmapImage();
			image.BeginInit();
			// OnLoad reads the whole stream during EndInit, so the image does not depend on the
			// stream afterward. Freezing lets the image built on the background thread be used on
			// the UI thread.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = new MemoryStream(bytes);
			image.EndInit();
			image.Freeze();
			// An image with zero pixel width counts as a failed decode.
			return image.PixelWidth > 0 ? image : null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static byte[]? ReadCache()
	{
		try
		{
			return File.Exists(CacheFile) ? File.ReadAllBytes(CacheFile) : null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static void WriteCache(byte[] bytes)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
			// The bytes go to a side file first and are then moved over the cache file. A write
			// that fails midway leaves the previous cache file in place.
			var tmp = CacheFile + ".tmp";
			File.WriteAllBytes(tmp, bytes);
			File.Move(tmp, CacheFile, overwrite: true);
		}
		catch (Exception)
		{
			// cache is best-effort
		}
	}

	private static byte[]? ReadBundled(string uri)
	{
		try
		{
			// A missing resource yields null; exceptions, such as a bad pack URI or no
			// application, also yield null.
			if (Application.GetResourceStream(new Uri(uri))?.Stream is not { } stream)
				return null;
			using (stream)
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static void Announce()
	{
		void Raise()
		{
			StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(Source)));
			StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ThemedSource)));
			StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(TitleSource)));
			Changed?.Invoke();
		}

		OnUi(Raise);
	}

	/// <summary>Извещает о смене <see cref="TitleSource"/> после смены <see cref="Premium"/>.</summary>
	private static void AnnounceTitle()
	{
		OnUi(() => StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(TitleSource))));
	}

	/// <summary>Выполняет действие в потоке UI через <c>Dispatcher.BeginInvoke</c>; без приложения — сразу.</summary>
	private static void OnUi(Action action)
	{
		// With no Application present, the action runs synchronously on the calling thread.
		var dispatcher = System.Windows.Application.Current?.Dispatcher;
		if (dispatcher is null)
			action();
		else
			dispatcher.BeginInvoke(action);
	}
}
