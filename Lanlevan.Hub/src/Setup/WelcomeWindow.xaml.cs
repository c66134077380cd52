/*
 * Runs the first-run flow as three panels in one window: sign-in, an offer to restore settings
 * found on the account, and a choice between a recommended or custom setup. Sign-in goes through
 * the hub's account service, and its pending and limit events update the status line. Once the
 * account is linked, AfterSignInAsync looks for saved settings and picks the next panel. Choice is
 * set only right before Close, so it has meaning once the window has closed; closing with ✕ leaves
 * it at its initial value.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using System.Text.Json.Nodes;
using Lanlevan.Hub.Services;
using Lanlevan.Core.Localization;

namespace Lanlevan.Hub.Setup;

/// <summary>First thing a new user sees: one account, one click, signed in and done.</summary>
public partial class WelcomeWindow : Window
{
  private readonly HubService _hub;
  /// <summary>
  /// Non-null exactly while a sign-in runs. OnSignInClick uses it both as the running flag and to
  /// cancel, and the Closed handler cancels it so a pending sign-in stops with the window.
  /// </summary>
  private CancellationTokenSource? _signIn;
  /// <summary>
  /// Settings found on the account by AfterSignInAsync and kept for OnLoadSavedClick; null when
  /// none were found or the check failed.
  /// </summary>
  private JsonObject? _saved;

  public WelcomeChoice Choice { get; private set; }

  public WelcomeWindow(HubService hub)
  {
    _hub = hub;
    InitializeComponent();
    VersionText.Text = "1.8.0";
    // The hub outlives this window, so these handlers are removed again on Closed; otherwise the
    // account service would keep calling into a closed window.
    _hub.Account.LinkPending += OnLinkPending;
    _hub.Account.LinkLimited += OnLinkLimited;
    // Runs once the window has a native handle, which RoundCorners needs. An account that is
    // already linked skips sign-in and goes straight to the saved-settings check.
    Loaded += async (_, _) =>
    {
      RoundCorners();
      if (_hub.Account.IsLinked) await AfterSignInAsync();
    };
    Closed += (_, _) =>
    {
      _hub.Account.LinkPending -= OnLinkPending;
      _hub.Account.LinkLimited -= OnLinkLimited;
      _signIn?.Cancel();
    };
  }

  [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

  private void RoundCorners()
  {
    var corner = 2;
    DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref corner, sizeof(int));
  }

  private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

  /// <summary>Shows one of the three states, fading and rising into place.</summary>
  private void ShowState(FrameworkElement state)
  {
    foreach (var s in new FrameworkElement[] { SignInState, SavedState, ChoiceState })
      s.Visibility = ReferenceEquals(s, state) ? Visibility.Visible : Visibility.Collapsed;
    // The default transform is not a usable TranslateTransform, and a frozen one cannot be
    // animated, so a fresh one is installed the first time and reused after that.
    var slide = state.RenderTransform as System.Windows.Media.TranslateTransform;
    if (slide == null || state.RenderTransform.IsFrozen)
      state.RenderTransform = slide = new System.Windows.Media.TranslateTransform();
    var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
    var speed = TimeSpan.FromMilliseconds(220);
    // Both animations run 220 ms with an ease-out: opacity goes from 0 to 1 while the panel rises
    // from 6 units below into place.
    state.BeginAnimation(OpacityProperty,
      new System.Windows.Media.Animation.DoubleAnimation(0, 1, speed) { EasingFunction = ease });
    slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
      new System.Windows.Media.Animation.DoubleAnimation(6, 0, speed) { EasingFunction = ease });
  }

  private async void OnSignInClick(object sender, RoutedEventArgs e)
  {
    // While a sign-in is running the button cancels it.
    if (_signIn != null)
    {
      _signIn.Cancel();
      return;
    }
    // The button acts as Cancel while the sign-in runs; the finally block restores its label and
    // clears the source however the sign-in ends.
    _signIn = new CancellationTokenSource();
    SignInButton.Content = Strings.Get("setup.welcome.cancel");
    SetStatus(Strings.Get("account.starting"), "TextSecondary");
    string? problem;
    try
    {
      // LinkAsync returns a string key for a problem, or null; the key is shown only when the
      // account did not end up linked.
      problem = await _hub.Account.LinkAsync(_signIn.Token);
    }
    catch (OperationCanceledException)
    {
      // A cancel by the user is not an error: the status is cleared and neither problem text nor
      // the offline option appears.
      problem = null;
      SetStatus("", "TextSecondary");
    }
    catch (Exception ex)
    {
      _hub.Log.Warn("Setup sign-in failed: " + ex.Message);
      // Any other failure is logged and reported with the unreachable message, and the offline
      // option is then offered.
      problem = "setup.welcome.unreachable";
    }
    finally
    {
      _signIn.Dispose();
      _signIn = null;
      SignInButton.Content = Strings.Get("setup.welcome.signIn");
    }

    // The account state, not the returned problem, decides the next step.
    if (_hub.Account.IsLinked) await AfterSignInAsync();
    else if (problem is not null)
    {
      SetStatus(Strings.Get(problem), "Danger");
      ContinueOffline.Visibility = Visibility.Visible;
    }
  }

  /// <summary>The device code, shown once the site has it.</summary>
  private void OnLinkPending(string code, string url)
  {
    // BeginInvoke moves the status update onto the UI thread, whichever thread raises the event;
    // the code fills placeholder {0}.
    Dispatcher.BeginInvoke(new Action(() => SetStatus(string.Format(Strings.Get("account.approve"), code), "TextSecondary")));
  }

  /// <summary>A failure limit during sign-in: a wait, and Cancel still works while it runs.</summary>
  private void OnLinkLimited(int used, int max)
  {
    // used and max fill placeholders {0} and {1}. Cancel keeps working during the wait because
    // _signIn is still set.
    Dispatcher.BeginInvoke(new Action(() => SetStatus(string.Format(Strings.Get("account.limitWaiting"), used, max), "Danger")));
  }

  private void SetStatus(string text, string brush)
  {
    SignInStatus.Text = text;
    // brush is a resource key such as TextSecondary or Danger; FindResource throws if the key is
    // missing.
    SignInStatus.Foreground = (System.Windows.Media.Brush)FindResource(brush);
  }

  private void OnContinueOfflineClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
  {
    _hub.Log.Info("Setup: going on without a lanlevan account; it can be linked in Settings.");
    // No account name exists here, so the choice panel shows its plain heading.
    ShowChoice();
  }

  private async Task AfterSignInAsync()
  {
    var name = _hub.Account.Info?.Name;
    SetStatus(Strings.Get("setup.account.checking"), "TextSecondary");
    // A second click now would start a second sign-in.
    SignInButton.IsEnabled = false;
    try
    {
      // A null result means the account has nothing saved, and the sync check is marked done. On a
      // network error or timeout the flag stays unset and setup moves on to the choice panel.
      _saved = await _hub.Account.LoadSettingsAsync(CancellationToken.None);
      if (_saved == null) _hub.Config.SettingsSyncChecked = true;
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
    {
      _hub.Log.Warn("Setup could not check for saved settings: " + ex.Message);
      _saved = null;
    }
    if (_saved != null)
    {
      SavedTitle.Text = name == null ? Strings.Get("setup.welcome.back") : string.Format(Strings.Get("setup.welcome.backName"), name);
      ShowState(SavedState);
    }
    else
    {
      ShowChoice(name);
    }
  }

  private void OnLoadSavedClick(object sender, RoutedEventArgs e)
  {
    if (_saved == null) return;
    try
    {
      _hub.ApplySavedSettings(_saved);
    }
    catch (Exception ex)
    {
      // On failure the window stays on the saved panel with the error shown, so the user can retry
      // or start fresh.
      _hub.Log.Error("Could not load the saved settings in setup", ex);
      SavedStatus.Text = string.Format(Strings.Get("saved.failed"), ex.Message);
      return;
    }
    Choice = WelcomeChoice.Loaded;
    Close();
  }

  private void OnStartFreshClick(object sender, RoutedEventArgs e)
  {
    // Declining the saved settings counts as having checked them.
    _hub.Config.SettingsSyncChecked = true;
    ShowChoice(_hub.Account.Info?.Name);
  }

  private void ShowChoice(string? name = null)
  {
    ChoiceTitleText.Text = name is null ? Strings.Get("setup.welcome.choiceTitle")
      : string.Format(Strings.Get("setup.welcome.choiceTitleName"), name);
    ShowState(ChoiceState);
  }

  private void OnRecommendedClick(object sender, RoutedEventArgs e)
  {
    Choice = WelcomeChoice.Recommended;
    Close();
  }

  private void OnCustomizeClick(object sender, RoutedEventArgs e)
  {
    Choice = WelcomeChoice.Customize;
    Close();
  }
}
