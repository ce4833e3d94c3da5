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
        /// Feature names are plain strings, so a misspelt name is not caught when the code
        /// compiles.
        /// </summary>
        bool IsEnabled(string feature);
        LicenseStatus Status { get; }
        string StatusMessage { get; }
        bool IsDemo { get; }
        int DemoMinutesRemaining { get; }
    }
}
