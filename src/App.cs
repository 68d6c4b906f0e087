/*
 * Declares two internal enums that code in this assembly can use to track the setup's mode and
 * screen.
 */
namespace CosmicSetupUI
{
    internal enum UiMode { Install, Uninstall }
    /// <summary>
    /// Without explicit values, members number 0 to 3 in declaration order, so reordering them
    /// changes their numeric values.
    /// </summary>
    internal enum UiStage { Welcome, Progress, Done, Error }
}
