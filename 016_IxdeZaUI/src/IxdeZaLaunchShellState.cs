/*
 * Fourteen shell screens with MainMenu at zero, so a default value reads as MainMenu; Starting and
 * VeilCovering alias Loading and compare equal to it.
 */
namespace IxdeZa.UI
{
    /// <summary>Screen the launch shell shows.</summary>
    public enum IxdeZaLaunchShellState
    {
        MainMenu,
        ProfileConfirmation,
        NewWorld,
        WorldList,
        WorldDeletionConfirmation,
        MultiplayerSetup,
        Settings,
        Help,
        Loading,
        Connecting,
        ConnectionFailure,
        WorldLaunchFailure,
        FatalError,
        WorldPackManager,
        Starting = Loading,
        VeilCovering = Loading
    }
}
