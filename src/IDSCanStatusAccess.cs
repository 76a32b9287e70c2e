namespace torneTec.CmnDSValueAccess
{
  /// <summary>
  /// This interface shall be implemented by the CCP and register itself at the CmnDSValueaccess
  /// Background: torneTec.CanMoNavigation.CCP.Services.CanIF.getDSCanStatus() requires that
  /// the CCP is capable to deliver the current can status (offline, online).
  /// </summary>
  public interface IDSCanStatusReceiver
  {
    /// <summary>
    /// Reports the full connection setup, while IsOffline needs only the device name.
    /// </summary>
    void IsOnline(string deviceName, string usedCanTypeName, string vendorName, string interfaceName, uint usedSerial, uint usedBaudrate, uint usedControllerIndex);

    void IsOffline(string deviceName);
  }

  public interface IDSCanStatusAccess
  {
    /// <summary>
    /// Registration is made per CAN device name, but removal is keyed by the receiver alone.
    /// </summary>
    DSCCanStatusConfig addDSCanStatusWatcher(string canDeviceName, IDSCanStatusReceiver receiver);

    void remDSCanStatusWatcher(IDSCanStatusReceiver receiver);
  }
}
