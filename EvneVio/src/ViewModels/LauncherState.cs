namespace EvneVio.ViewModels;

/// <summary>
/// States of the launcher's game workflow.
/// </summary>
public enum LauncherState
{
    Initializing,
    CheckingForUpdates,
    Ready,
    UpdateAvailable,
    Downloading,
    Verifying,
    Extracting,
    Applying,
    Installing,
    Launching,
    Running,
    Error
}
