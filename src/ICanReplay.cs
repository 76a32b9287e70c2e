/*
 * Declares a contract for CAN replay on one interface. The caller first goes online with a
 * hardware serial, baudrate and controller index, then sets pass or block filters over direction,
 * bus ID and frame ID ranges, and starts replay for a pass count and duration. Counters, remaining
 * time and messages, and two ring buffers report progress.
 */
using torneTec.CmnDSValueAccessCore;

namespace torneTec.CmnDSValueAccess
{
  public interface ICanReplay
  {
    /// <summary>
    /// Ranges take lower and upper bounds: bus IDs are unsigned and frame IDs are signed.
    /// </summary>
    bool addBlockFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper);

    bool addPassFilter(eDirection direction, uint busIDLower, uint busIDUpper, int frameIDLower, int frameIDUpper);

    bool clearFilters();

    uint NumRx();

    uint NumRxErrors();

    uint NumTx();

    uint NumTxErrors();

    uint ReplayMessagesLeft();

    double ReplayTimeLeft();

    int ReplayPass();

    double ReplayActiveTime();

    bool ReplayConditionsValid();

    bool GoOnline(string sVendorName, string sInterfaceName, uint uHWSerial, uint uBaudrate, uint uControllerIndex);

    bool GoOnline(uint uHWSerial, uint uBaudrate, uint uControllerIndex);

    void GoOffline();

    /// <summary>
    /// This overload also takes an IBusNavNotification client; the other overload has none.
    /// </summary>
    bool StartReplay(int numPasses, double duration, IBusNavNotification client);

    bool StartReplay(int numPasses, double duration);

    bool StopReplay();

    IBusFrameRingBuffer ReplayRingBuffer { get; }

    IBusFrameRingBuffer MonitorRingBuffer { get; }

    uint UsedBaudrate { get; }

    string UsedCanTypeName { get; }

    uint UsedControllerIndex { get; }

    uint UsedHWSerialNumber { get; }
  }
}
