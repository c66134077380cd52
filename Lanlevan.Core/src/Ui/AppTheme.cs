namespace Lanlevan.Core.Ui;

/// <summary>The app's colour scheme; stored as its number, so Dark is the default 0.</summary>
public enum AppTheme
{
    Dark = 0,
    Light = 1,
}
