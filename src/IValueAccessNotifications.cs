namespace torneTec.CmnDSValueAccess
{
  /// <summary>
  /// Interface for client, which needs to be reported about online/offline state change or connection state change.
  /// </summary>
  public interface IValueAccessNotifications
  {
    /// <remarks> PlatformInfo notifies a client on startup.</remarks>
    void NotifyStartup();

    /// <summary>
    /// Counterpart of NotifyStartup.
    /// </summary>
    void NotifyShutdown();

    /// <summary>
    /// Only this call names a platform; the online and measurement notifications carry just a flag,
    /// so the client has to keep track of which platform the state change concerns.
    /// </summary>
    void NotifyPlatformRemoved(string platformName);

    /// <param name="flag">True indicates online state, false indicates offline state.</param>
    /// <remarks> PlatformInfo notifies a client about the platform's online/offline state change (ONE platform).</remarks>
    void NotifyOnlineState(bool flag);

    /// <param name="flag">True indicates that DAQ is started, otherwise DAQ is stopped.</param>
    /// <remarks> PlatformInfo notifies a client about DAQ's start/stop (ALL platforms).</remarks>
    void NotifyMeasuremenetState(bool flag);

    /// <param name="flag">True indicates online state, false indicates offline state.</param>
    /// <remarks> PlatformInfo notifies a client about the platform's online/offline state change (ONE Platform).</remarks>
    void NotifyOnlineState2(bool flag);

    /// <param name="flag">True indicates that DAQ is started, otherwise DAQ is stopped.</param>
    /// <remarks> PlatformInfo notifies a client about DAQ's start/stop (ONE Platform).</remarks>
    void NotifyMeasurementState2(bool flag);
  }
}
