namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// NotChecked is the default value of the enum.
    /// </summary>
    public enum LicenseStatus
    {
        NotChecked,
        Valid,
        Invalid,
        OfflineGracePeriod
    }

    public interface IFeatureGate
    {
        /// <summary>
        /// True if the feature is enabled (after license check).
        /// Feature names are plain strings, so a misspelt name is not caught when the code
        /// compiles.
        /// </summary>
        bool IsEnabled(string feature);
        LicenseStatus Status { get; }
        string StatusMessage { get; }
        bool IsDemo { get; }
        /// <summary>
        /// Stays -1 whenever the status is Valid or OfflineGracePeriod.
        /// </summary>
        int DemoMinutesRemaining { get; } // -1 if not in demo
    }
}
