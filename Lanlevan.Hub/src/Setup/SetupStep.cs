/*
 * The names the setup screens share: the wizard's pages, in the order the wizard shows them, and
 * how the welcome window was left.
 */
namespace Lanlevan.Hub.Setup;

/// <summary>A page of the setup wizard; the summary reopens the wizard at one of them.</summary>
public enum SetupStep { Theme, Devices, Platforms, Startup, Rewards, Driver, Admin, Boot, Close }

/// <summary>How the welcome window was left. Closed is the default: the window was shut with no choice.</summary>
public enum WelcomeChoice { Closed, Loaded, Recommended, Customize }
