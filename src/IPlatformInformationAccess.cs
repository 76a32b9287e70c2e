using System.Collections.Generic;
using torneTec.PlatformManagement.Automation;

namespace torneTec.CmnDSValueAccess
{
  /// <summary>
  /// Values are grouped by tens (10–12, 20–22, 30, 40–41); renumbering would change what existing
  /// numeric values map to.
  /// </summary>
  public enum PlatformInfoType
  {
    /// <summary>
    /// None is 0, so an unset PlatformInfoType reads as None.
    /// </summary>
    None = 0,
    CanMonitoring = 10,
    LinMonitoring = 11,
    FlexRayMonitoring = 12,
    MABX = 20,
    Ds1005 = 21,
    Ds1006 = 22,
    MultiProcessor = 30,
    Scalexio = 40,
    Ds2510 = 41
  } 

  /// <summary>
  /// For a group platform, per-child data comes from the *For(platformName) lookups and the
  /// GetChild* lists.
  /// </summary>
  public interface IDSCPlatformInfo
  {
    bool IsGroup { get; }

    bool NetConnection { get; }

    PlatformInfoType PlatformType { get; }

    string ExpStorageFilePath { get; }

    string ApplicationImageFilePath { get; }

    string ApplicationUUID { get; }

    string SDFFilePath { get; }

    string TRCFilePath { get; }

    string IPAddress { get; }

    string PlatformName { get; }

    string BoardName { get; }

    string ProcessorName { get; }

    int ServiceID { get; }
    
    double BaseTaskSamplingPeriod { get; }

    /// <summary>
    /// Per sub-platform counterpart of ApplicationUUID, keyed by platform name.
    /// </summary>
    string GetApplicationUUIDFor(string platformName);

    string GetProcessorNameFor(string platformName);

    string GetBoardNameFor(string platformName);

    int GetServiceIDFor(string platformName);

    double GetBaseTaskSamplingPeriodFor(string platformName);

    List<IDSCPlatformInfo> GetChilds();

    List<string> GetChildPlatformNames();

    List<string> GetChildBoardNames();

    List<string> GetChildApplicationUUIDs();
  }

  /// <summary>
  /// Most getters return success as bool and write the value through ref or out; after false the
  /// value is not valid.
  /// </summary>
  public interface IPlatformInformationAccess
  {
    IDSCPlatformInfo GetPlatformConfiguration();

    /// <summary>
    /// Settable flags for the tool's online state and its measuring state.
    /// </summary>
    bool ToolOnline { get; set; }
    
    bool ToolMeasures { get; set; }

    bool doNotUseDownloadManager();

    /// <returns>
    ///   <para>True, if operation was successful and controller index is valid.</para>

    ///   <para>False, otherwise and controller index is invalid.</para>

    /// </returns>
    bool getControllerIndex (ref int controllerIndex);

    
    /// <summary>
    /// Uses the same convention as the getters around it: true means the written isVirtual value is
    /// valid.
    /// </summary>
    bool getIsVirtual(ref bool isVirtual);

    /// <returns>
    ///   <para>True, if operation was successful and vendor name is valid.</para>

    ///   <para>False, otherwise and vendor name is invalid.</para>

    /// </returns>
    bool getVendorName (ref string vendorName);

    /// <returns>
    ///   <para>True, if operation was successful and interface name is valid.</para>

    ///   <para>False, otherwise and interface name is invalid.</para>

    /// </returns>
    bool getInterfaceName (ref string interfaceName);

    /// <returns>
    ///   <para>True, if operation was successful and interface serial number is valid.</para>

    ///   <para>False, otherwise and interface serial number is invalid.</para>

    /// </returns>
    bool getSerialNumber (ref int serialNumber);

    /// <summary>
    /// String form of the serial number, with the same result convention as getSerialNumber.
    /// </summary>
    bool getSerialNumberString(ref string serialNumber);
    
    /// <returns>
    ///   <para>True, if operation was successful and connection type is valid.</para>

    ///   <para>False, otherwise and connection type is invalid.</para>

    /// </returns>
    bool getInterfaceConnectionType (out bool netConnection);

    /// <summary>
    /// Plain connection state; getAliveByPing tests reachability by ping instead.
    /// </summary>
    bool getConnected (); 

    bool getAliveByPing();

    /// <returns>
    ///   <para>True, if operation was successful and IP address is valid.</para>

    ///   <para>False, otherwise and IP address is invalid.</para>

    /// </returns>
    bool getIPAdress (ref string internetProtocolAddress);

    /// <param name="platformType">Platform type of the selected platform.</param>

    /// <returns>
    ///   <para>True, if operation was successful and platform type is valid.</para>

    ///   <para>False, otherwise ans platform type is unknown.</para>

    /// </returns>
    bool getPlatformType (out PlatformInfoType platformType);

    /// <summary>
    /// These sub-platform lookups return the value directly and carry no success flag.
    /// </summary>
    string BoardName(string subPlatformName);

    int ServiceId(string subPlatformName);

    double BaseTaskSamplingPeriod(string subPlatformName);

    /// <summary>
    /// Gets the board names of the child platforms if a group platform is passed.
    /// </summary>    
    /// <param name="platformName">Name of the group platform.</param>
    /// <param name="boardNames">Names of the boards.</param>
    bool GetChildBoardNames(string platformName, out List<string> boardNames);

    /// <summary>
    /// Gets the application UUIDs of the child platforms if a group platform is passed.
    /// </summary>    
    /// <param name="platformName">Name of the group platform.</param>
    /// <param name="uuids">UUIDs of the applications.</param>
    bool GetChildApplUUIDS(string platformName, out List<string> uuids);

    /// <returns>
    ///   <para>True, if operation was successful and path to application is valid.</para>

    ///   <para>False, otherwise and path to application is invalid.</para>

    /// </returns>
    bool GetApplicationImageFilePath (ref string applicationImageFilePath);

    /// <returns>
    ///   <para>True, if operation was successful and path to model description file is valid.</para>

    ///   <para>False, otherwise and path to model description file is invalid.</para>

    /// </returns>
    bool getSDFFilePath (ref string sdfFilePath);

    /// <returns>
    ///   <para>True, if operation was successful and variable address is valid.</para>

    ///   <para>False, otherwise and variable address is invalid.</para>

    /// </returns>
    bool ResolveScalarVariable(ref DSCVariableConfig varConfig);

    #region Bus specific stuff

    /// <returns>
    ///   <para>True, operation successful and BTR0 valid.</para>

    ///   <para>False: operation not successful or BTR0 invalid.</para>

    /// </returns>
    bool getBTR0(ref byte btr0);

    /// <returns>
    ///   <para>True, operation successful and BTR1 valid.</para>

    ///   <para>False: operation not successful or BTR1 invalid.</para>

    /// </returns>
    bool getBTR1(ref byte btr1);

    /// <returns>
    ///   <para>True: operation successful and baudrate valid.</para>

    ///   <para>False: operation not successful or baudrate invalid.</para>

    /// </returns>
    bool getBaudrate(ref int baudRate);
    
    /// <summary>
    /// Both version parts are written through ref; after false neither should be used.
    /// </summary>
    bool getLINProtocolVersion(ref int protocolMajorVersion, ref int protocolMinorVersion);
    #endregion
  }
}
