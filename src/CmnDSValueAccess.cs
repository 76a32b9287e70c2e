/*
 * Holds the configuration and state objects used to read platform variables and bus monitoring
 * data. DSCVariableConfig pairs a variable path with an address-info object that carries platform,
 * board, type and value. DSCValueAccessConfig wraps one of these together with a backed-up copy to
 * detect value changes, and DSCCANMMBusDaqConfig groups variable configs into four lists that it
 * can split per board. DSCPlatformInfoUnitTestAccess answers platform queries by forwarding each
 * to a platform object after a synchronous round-trip through the main thread's
 * SynchronizationContext. DSCBusDAQMessages reads frames from a monitoring buffer and converts
 * their timestamps using offsets in its fields and start timestamps from its event object.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;

using torneTec.CmnDSValueAccessCore;
using torneTec.Common.DataTypes;
using torneTec.Common.ValueAccess;
using torneTec.InterfaceDefinitions.PlatformManagement;
using torneTec.PlatformManagement.Automation;

namespace torneTec.CmnDSValueAccess
{
  /// <summary>
  /// Pairs a variable's path strings with an IVariableAddrInfo that holds everything else.
  /// PlatformName, BoardName and VariableType are not stored here but forwarded to AddrInfo, so
  /// replacing AddrInfo changes what those properties return.
  /// </summary>
  public class DSCVariableConfig
  {
    public DSCVariableConfig(string platformName, string variablePath)
    {
      // The constructor always creates a DSCVariableAddrInfo. getAddrInfoArray later stores
      // AddrInfo objects in a DSCVariableAddrInfo array, so a replacement assigned through
      // AddrInfo must be of that type for that path to work.
      AddrInfo = new DSCVariableAddrInfo(platformName);
      this.variablePath = variablePath;
      // SubVariablePath starts equal to VariablePath and only diverges when it is set separately.
      this.subVariablePath = variablePath;
    }

    /// <summary>
    /// Copies the source's AddrInfo contents into this instance's existing AddrInfo object rather
    /// than taking over the source's reference.
    /// </summary>
    public void copyFrom(DSCVariableConfig source)
    {
      this.variablePath = source.variablePath;
      this.subVariablePath = source.subVariablePath;
      AddrInfo.copyFrom(source.AddrInfo);
    }

    public string PlatformName
    {
      set
      {
        AddrInfo.PlatformName = value;
      }
      get
      {
        return AddrInfo.PlatformName;
      }
    }

    public string BoardName
    {
      set
      {
        AddrInfo.BoardName = value;
      }
      get
      {
        return AddrInfo.BoardName;
      }
    }

    public string VariablePath
    {
      get
      {
        return variablePath;
      }
      set
      {
        variablePath = value;
      }
    }

    public string SubVariablePath
    {
      get
      {
        return subVariablePath;
      }
      set
      {
        subVariablePath = value;
      }
    }

    /// <summary>
    /// Throws when AddrInfo rejects the base type, that is when setPtrTypeFromBaseType returns
    /// false. On success the pointer type is kept in AddrInfo and nothing is returned.
    /// </summary>
    public void VariablePtrTypeFromBaseType(BaseType baseType)
    {
      if (!AddrInfo.setPtrTypeFromBaseType(baseType))
      {
        throw new Exception("DSCVariableConfig: Unsupported number Type.");
      }
    }

    public BaseType VariableType
    {
      set
      {
        // An unsupported BaseType raises an exception. The getter reads the type back from
        // AddrInfo.
        if (!AddrInfo.setType(value))
        {
          throw (new Exception("DSCVariableConfig: Unsupported number Type."));
        }
      }
      get
      {
        return AddrInfo.getType();
      }
    }

    public IVariableAddrInfo AddrInfo
    {
      get
      {
        return addrInfo;
      }
      set
      {
        addrInfo = value;
      }
    }

    // Private Data:
    private string variablePath;      // access path in the object tree
    /// <summary>
    /// Second path kept alongside variablePath; it is initialised to the same string and copied
    /// together with it in copyFrom.
    /// </summary>
    private string subVariablePath;
    private IVariableAddrInfo addrInfo;
  }

  /// <summary>
  /// Implements IPlatformInformationAccess for the unit test.
  /// This class wraps access to the interface IPlatformInfoUnitTestAccess
  /// of the AccessService to execute all platform/board access in a single
  /// (and thus syncrhonized) thread.
  /// AccessServices/AccessServices.cs for more information.
  /// remarks: if this access is used in a automation thread, it should be passed to MultiAccessErrorPrioritization to ensure 
  /// correct error handling.
  /// </summary>
  /// <seealso cref="MultiAccessErrorPrioritization"/>
  internal class DSCPlatformInfoUnitTestAccess : IPlatformInformationAccess
  {
    /// <summary>
    /// The platform name fixed here is used for every GetPlatformObject lookup except in
    /// GetChildBoardNames and GetChildApplUUIDS, which take their own name argument.
    /// </summary>
    public DSCPlatformInfoUnitTestAccess(
      string platformName,
      IExperimentPlatformAccess platformObjectAccess,
      SynchronizationContext mainThreadSyncContext,
      bool toolOnline,
      bool toolMeasures)
    {
      this.platformName = platformName;
      // Callers must pass an object implementing IPlatformInfoUnitTestAccess, because the as cast
      // yields null otherwise and every query below uses the cast result directly.
      platformAccess = platformObjectAccess as IPlatformInfoUnitTestAccess;
      // One Ping instance and its options are created once and reused by every getAliveByPing
      // call.
      ping = new Ping();
      pingOptions = new PingOptions();
      ToolOnline = toolOnline;
      ToolMeasures = toolMeasures;

      this.mainThreadSyncContext = mainThreadSyncContext;
    }

    /// <summary>
    /// Every query goes through this getter. Each one first blocks in SynchronizationContext.Send
    /// until the main thread has run the empty mainContextDummy callback, and only then is the
    /// interface returned and used on the calling thread.
    /// </summary>
    private IPlatformInfoUnitTestAccess PlatformAccess
    {
      get
      {
        this.mainThreadSyncContext.Send(this.mainContextDummy, null);
        return platformAccess;
      }
      set { platformAccess = value; }
    }

    public IDSCPlatformInfo GetPlatformConfiguration()
    {
      return PlatformAccess.GetPlatformObject(platformName).GetPlatformConfiguration();
    }

    /// <summary>
    /// ToolOnline and ToolMeasures are only stored; nothing in this class reads them.
    /// </summary>
    public bool ToolOnline { get; set; }

    public bool ToolMeasures { get; set; }

    /// <summary>
    /// Always true, so this access never asks for the download manager.
    /// </summary>
    public bool doNotUseDownloadManager()
    {
      return true;
    }

    /// <summary>
    /// Provides the controller index.
    /// Calling the API function getControllerIndex in classic implementation.
    /// </summary>
    /// <param name="controllerIndex">Reference to value the information shall be stored.</param>
    /// <returns>True if successfull, otherwise false</returns>
    /// <remarks>torneTec internal only.</remarks>
    public bool getControllerIndex(ref int controllerIndex)
    {
      // Like the other getters here, this returns true whenever the lookup does not throw. Errors
      // surface as exceptions from GetPlatformObject rather than as a false result.
      controllerIndex = PlatformAccess.GetPlatformObject(platformName).ControllerIndex;
      return true;
    }

    /// <summary>
    /// Provides a indication if this platform is a virtual platform.
    /// Calling the API function getIsVirtual in classic implementation.
    /// </summary>
    /// <param name="isVirtual">Reference to value the information shall be stored.</param>
    /// <returns>True if successfull, otherwise false</returns>
    /// <remarks>torneTec internal only.</remarks>
    public bool getIsVirtual(ref bool isVirtual)
    {
      isVirtual = PlatformAccess.GetPlatformObject(platformName).IsVirtual;
      return true;
    }

    /// <summary>
    /// Provides the serial number of the interface.
    /// Calling the API function getSerialNumber in classic implementation.
    /// </summary>
    /// <param name="serialNumber">Reference to value the information shall be stored.</param>
    /// <returns>True if successfull, otherwise false</returns>
    /// <remarks>torneTec internal only.</remarks>
    public bool getSerialNumber(ref int serialNumber)
    {
      serialNumber = PlatformAccess.GetPlatformObject(platformName).SerialNumber;
      return true;
    }

    /// <summary>
    /// Provides the serial number (as string) of the interface.
    /// Calling the API function getSerialNumberString in classic implementation.
    /// </summary>
    /// <param name="serialNumberString">Reference to value the information shall be stored.</param>
    /// <returns>True if successfull, otherwise false</returns>
    /// <remarks>torneTec internal only.</remarks>
    public bool getSerialNumberString(ref string serialNumberString)
    {
      serialNumberString = PlatformAccess.GetPlatformObject(platformName).SerialNumberString;
      return true;
    }

    /// <summary>
    /// Provides the platform connection status.
    /// Calling the API function getConnected in classic implementation.
    /// </summary>
    /// <returns>True if the platform is connected, otherwise false</returns>
    /// <remarks>torneTec internal only.</remarks>
    public bool getConnected()
    {
      return PlatformAccess.GetPlatformObject(platformName).Connected;
    }

    /// <summary>
    /// Provides information about the "aliveness" of a platform using Ping.
    /// </summary>
    /// <returns>True if ping was successful.</returns>
    public bool getAliveByPing()
    {
      bool alive = false;
      try
      {
        string ipAddr = null;
        // The bool result is ignored. A null address makes Ping.Send throw, and the catch turns
        // that into false.
        this.getIPAdress(ref ipAddr);
        byte[] buffer = new byte[32];
        // Sends a 32-byte zero-filled payload with a 100 ms timeout. A reply with any status other
        // than Success leaves alive false.
        PingReply pingReply = ping.Send(ipAddr, 100, buffer, pingOptions);

        if (pingReply.Status == IPStatus.Success)
        {
          alive = true;
        }
      }
      catch (Exception)
      {

      }
      // Every exception from the address lookup or the ping is swallowed, so this method does not
      // throw and reports false instead.
      return alive;
    }

    public bool getIPAdress(ref string internetProtocolAddress)
    {
      internetProtocolAddress = PlatformAccess.GetPlatformObject(platformName).IPAdress;
      // False when the platform object has no address, leaving null in the ref argument.
      return internetProtocolAddress != null;
    }

    public bool getBaudrate(ref int baudRate)
    {
      baudRate = PlatformAccess.GetPlatformObject(platformName).Baudrate;
      return true;
    }

    public bool getBTR0(ref byte btr0)
    {
      btr0 = PlatformAccess.GetPlatformObject(platformName).BTR0;
      return true;
    }

    public bool getBTR1(ref byte btr1)
    {
      btr1 = PlatformAccess.GetPlatformObject(platformName).BTR1;
      return true;
    }

    public bool getLINProtocolVersion(ref int protocolMajorVersion, ref int protocolMinorVersion)
    {
      // Two separate lookups, each with its own main-thread round-trip through PlatformAccess.
      protocolMajorVersion = PlatformAccess.GetPlatformObject(platformName).LINProtocolMajorVersion;
      protocolMinorVersion = PlatformAccess.GetPlatformObject(platformName).LINProtocolMinorVersion;
      return true;
    }

    public bool getVendorName(ref string vendorName)
    {
      vendorName = PlatformAccess.GetPlatformObject(platformName).VendorName;
      return true;
    }

    public bool getInterfaceName(ref string interfaceName)
    {
      interfaceName = PlatformAccess.GetPlatformObject(platformName).InterfaceName;
      return true;
    }

    public bool GetApplicationImageFilePath(ref string applicationImageFilePath)
    {
      applicationImageFilePath = PlatformAccess.GetPlatformObject(platformName).ApplicationImageFilePath;
      // Returns false when the path is null, leaving null in the ref argument.
      return (null != applicationImageFilePath);
    }

    public bool GetChildBoardNames(string platformName, out List<string> boardNames)
    {
      // Uses the platformName parameter, which hides the field, both to find the platform object
      // and as the query argument. The result and the out list are whatever getMPBoardNames
      // delivers.
      return PlatformAccess.GetPlatformObject(platformName).getMPBoardNames(platformName, out boardNames);
    }

    public bool GetChildApplUUIDS(string platformName, out List<string> uuids)
    {
      // Also keyed by the parameter, not the field. It returns true whenever the lookup does not
      // throw, whatever list comes back.
      uuids = PlatformAccess.GetPlatformObject(platformName).GetPlatformConfiguration().GetChildApplicationUUIDs();
      return true;
    }

    public bool getInterfaceConnectionType(out bool netConnection)
    {
      // True only for InterfaceConnectionType.Ethernet; every other connection type gives false.
      netConnection = PlatformAccess.GetPlatformObject(platformName).ConnectionType == InterfaceConnectionType.Ethernet;
      return true;
    }

    public bool getPlatformType(out PlatformInfoType platformType)
    {
      // Maps the platform object's PlatformType onto PlatformInfoType; for example Mpm becomes
      // MultiProcessor.
      switch (PlatformAccess.GetPlatformObject(platformName).PlatformType)
      {
        case PlatformType.Mabx:
          platformType = PlatformInfoType.MABX;
          break;
        case PlatformType.Ds1005:
          platformType = PlatformInfoType.Ds1005;
          break;
        case PlatformType.Ds1006:
          platformType = PlatformInfoType.Ds1006;
          break;
        case PlatformType.Mpm:
          platformType = PlatformInfoType.MultiProcessor;
          break;
        case PlatformType.Scalexio:
          platformType = PlatformInfoType.Scalexio;
          break;
        case PlatformType.CanMon:
          platformType = PlatformInfoType.CanMonitoring;
          break;
        case PlatformType.LinMon:
          platformType = PlatformInfoType.LinMonitoring;
          break;
        case PlatformType.FlexRayMon:
          platformType = PlatformInfoType.FlexRayMonitoring;
          break;
        default:
          // A type not listed yields PlatformInfoType.None and false, so callers can tell an
          // unmapped type from a successful mapping.
          platformType = PlatformInfoType.None;
          return false;
      }
      return true;
    }

    public string BoardName(string subPlatformName)
    {
      IPlatformInfoUnitTest platformObject = PlatformAccess.GetPlatformObject(platformName);
      // Only multiprocessor platforms use subPlatformName. Every other platform returns its
      // single-processor board name and ignores the argument.
      if (platformObject.PlatformType == PlatformType.Mpm)
      {
        return platformObject.MPBoardName(subPlatformName);
      }
      return platformObject.SPBoardName;
    }

    public int ServiceId(string subPlatformName)
    {
      // Calls GetPlatformConfiguration on each call and asks it for the sub-platform's service ID;
      // BaseTaskSamplingPeriod works the same way.
      return PlatformAccess.GetPlatformObject(platformName).GetPlatformConfiguration().GetServiceIDFor(subPlatformName);
    }

    public double BaseTaskSamplingPeriod(string subPlatformName)
    {
      return PlatformAccess.GetPlatformObject(platformName).GetPlatformConfiguration().GetBaseTaskSamplingPeriodFor(subPlatformName);
    }

    public bool getSDFFilePath(ref string sdfFilePath)
    {
      sdfFilePath = PlatformAccess.GetPlatformObject(platformName).GetPlatformConfiguration().SDFFilePath;
      return (null != sdfFilePath);
    }

    /// <summary>
    /// varConfig is passed by ref so the platform's resolver can update or replace the caller's
    /// reference. The multiprocessor variant is chosen by the same PlatformType test that BoardName
    /// uses.
    /// </summary>
    public bool ResolveScalarVariable(ref DSCVariableConfig varConfig)
    {
      IPlatformInfoUnitTest platformObject = PlatformAccess.GetPlatformObject(platformName);
      if (platformObject.PlatformType == PlatformType.Mpm)
      {
        return platformObject.resolveScalarMPVariable(ref varConfig);
      }
      return platformObject.resolveScalarVariable(ref varConfig);
    }

    /// <summary>
    /// THIS IS IMPORTANT:
    /// This is a stupid dummy used to force that the compiler builds a 'callbackdummy' function in the IL closure
    /// This is used to silently let the compiler recognize that the thread to process the callback
    /// for a SynchronizationContxt's Send is the GUI thread that must process it, before enqueuing it in its Message Queue 
    /// All this to preserve the same function executions order in the Message Queue as of right now 
    /// (sequence borrowed from RTexp legacy code)
    /// This 'callbackdummy' problem has shown to happen if the line of code:
    /// this.mainThreadSyncContext.Send(this.mainContextDummy, null);
    /// is used in non-plugin code (right now AccessServices/CmnDSValueAccess.cs)
    /// A plugin containing code invoking/enqueueing a SynchronizationContext.Send to the main thread
    /// does not have problems, that's why this empty function was initially put in the plugin code
    /// Obviously this line of code has the same impact as a SynchronizationContext.Post that is more expensive (empty function obviously)
    /// </summary>
    /// <param name="state"></param>
    private void mainContextDummy(object state)
    { }

    /// <summary>
    /// Main-thread context that PlatformAccess sends to synchronously before each query.
    /// </summary>
    private readonly SynchronizationContext mainThreadSyncContext;

    // Private data
    private IPlatformInfoUnitTestAccess platformAccess = null;
    private readonly Ping ping;
    private readonly PingOptions pingOptions;
    private readonly string platformName;
  }

  /// <summary>
  /// Plain data holder with public fields. Strings start empty, Online starts false and the numeric
  /// fields start at zero.
  /// </summary>
  public class DSCCanStatusConfig
  {
    public DSCCanStatusConfig()
    {
    }
    public string CanDeviceName = "";
    public string VendorName = "";
    public string InterfaceName = "";
    public string UsedCanTypeName = "";
    public bool Online;
    public uint UsedBaudrate;
    public uint UsedControllerIndex;
    public uint UsedHWSerialNumber;
  }

  /// <summary>
  /// Groups variable configurations in four lists (ID, SERVICE, DATA1, DATA2) together with a
  /// receiver and a host service ID. The ID list alone defines which boards exist; see BoardNames
  /// and Split.
  /// </summary>
  public class DSCCANMMBusDaqConfig
  {
    public DSCCANMMBusDaqConfig(IBusDAQReceiver receiver, int hostServiceId)
    {
      varConfigForID = new List<DSCVariableConfig>();
      varConfigForSERVICE = new List<DSCVariableConfig>();
      varConfigForDATA1 = new List<DSCVariableConfig>();
      varConfigForDATA2 = new List<DSCVariableConfig>();
      busDAQReceiver = receiver;
      this.hostServiceId = hostServiceId;
      // The cycle time starts at MaxCycleMS, which is 1000.
      this.CycleMS = MaxCycleMS;
    }

    /// <summary>
    /// Monitoring platform types map directly to a bus type, while processor platforms depend on
    /// the host service ID. For example Scalexio with 62 gives LIN, but MABX with 62 falls through
    /// to eBusTypeNone.
    /// </summary>
    public static eBusType GetBusType(PlatformInfoType platformType, int hostServiceId)
    {
      eBusType result = eBusType.eBusTypeNone;
      switch (platformType)
      {
        case PlatformInfoType.CanMonitoring:
          result = eBusType.eBusTypeCAN;
          break;
        case PlatformInfoType.LinMonitoring:
          result = eBusType.eBusTypeLIN;
          break;
        case PlatformInfoType.FlexRayMonitoring:
          result = eBusType.eBusTypeFLX;
          break;
        case PlatformInfoType.MABX:
        case PlatformInfoType.Ds1005:
        case PlatformInfoType.Ds1006:
        case PlatformInfoType.MultiProcessor:
          // MABX, Ds1005, Ds1006 and MultiProcessor use 31, 30 and 29 for CAN, LIN and FlexRay.
          // Any other ID leaves eBusTypeNone.
          if (31 == hostServiceId)
          {
            result = eBusType.eBusTypeCAN;
          }
          else if (30 == hostServiceId)
          {
            result = eBusType.eBusTypeLIN;
          }
          else if (29 == hostServiceId)
          {
            result = eBusType.eBusTypeFLX;
          }
          break;
        case PlatformInfoType.Scalexio:
        case PlatformInfoType.Ds2510:
          // Scalexio and Ds2510 use the 63, 62 and 61 set instead.
          if (63 == hostServiceId)
          {
            result = eBusType.eBusTypeCAN;
          }
          else if (62 == hostServiceId)
          {
            result = eBusType.eBusTypeLIN;
          }
          else if (61 == hostServiceId)
          {
            result = eBusType.eBusTypeFLX;
          }
          break;
        default:
          break;
      }
      return result;
    }

    public DSCCANMMBusDaqConfig Copy()
    {
      // Shallow copy. The receiver is shared, and the new lists hold the same DSCVariableConfig
      // objects, so changing an element's AddrInfo through one config shows in the other. Only
      // adding or removing list entries is independent.
      DSCCANMMBusDaqConfig newConfig = new DSCCANMMBusDaqConfig(busDAQReceiver,hostServiceId);
      newConfig.varConfigForID = new List<DSCVariableConfig>(varConfigForID);
      newConfig.varConfigForSERVICE = new List<DSCVariableConfig>(varConfigForSERVICE);
      newConfig.varConfigForDATA1 = new List<DSCVariableConfig>(varConfigForDATA1);
      newConfig.varConfigForDATA2 = new List<DSCVariableConfig>(varConfigForDATA2);
      newConfig.CycleMS = CycleMS;
      return newConfig;
    }

    /// <summary>
    /// Produces one config per board name found in the ID list. Each entry keeps the receiver, host
    /// service ID and CycleMS from Copy and gets the four lists filtered to that board, so SERVICE
    /// or DATA entries whose board has no ID entry appear in no result. Example: ID boards A, B, A
    /// give the keys A and B.
    /// </summary>
    public Dictionary<string, DSCCANMMBusDaqConfig> Split()
    {
      Dictionary<string, DSCCANMMBusDaqConfig> configs = new Dictionary<string, DSCCANMMBusDaqConfig>();
      DSCCANMMBusDaqConfig newConfig;

      // BoardNames is deduplicated, so Dictionary.Add does not meet a repeated key here.
      foreach (string bn in BoardNames)
      {
        newConfig = Copy();
        newConfig.varConfigForID = this.getAddrInfoFiltered(bn, varConfigForID);
        newConfig.varConfigForSERVICE = this.getAddrInfoFiltered(bn, varConfigForSERVICE);
        newConfig.varConfigForDATA1 = this.getAddrInfoFiltered(bn, varConfigForDATA1);
        newConfig.varConfigForDATA2 = this.getAddrInfoFiltered(bn, varConfigForDATA2);
        configs.Add(bn, newConfig);
      }
      return configs;
    }

    /// <summary>
    /// Built anew on each read from VarConfigForID, in first-seen order, with duplicates removed by
    /// a linear Contains check.
    /// </summary>
    public List<string> BoardNames
    {
      get
      {
        List<string> boardNameList = new List<string>();
        for (int i = 0; i < VarConfigForID.Count; i++)
        {
          DSCVariableConfig vc = VarConfigForID[i];
          string boardName = vc.AddrInfo.BoardName;
          if (!boardNameList.Contains(boardName))
          {
            boardNameList.Add(boardName);
          }
        }
        return boardNameList;
      }
    }

    public static readonly int MaxCycleMS = 1000;
    public static readonly int MinCycleMS = 100;

    public int CycleMS { get; set; }

    public IVariableAddrInfo[] getIDAddrInfoArray()
    {
      return getAddrInfoArray(VarConfigForID);
    }

    public IVariableAddrInfo[] getSERVICEAddrInfoArray()
    {
      return getAddrInfoArray(VarConfigForSERVICE);
    }

    public IVariableAddrInfo[] getDATA1AddrInfoArray()
    {
      return getAddrInfoArray(VarConfigForDATA1);
    }

    public IVariableAddrInfo[] getDATA2AddrInfoArray()
    {
      return getAddrInfoArray(VarConfigForDATA2);
    }

    /// <summary>
    /// Returns null rather than an empty array for an empty list, so callers of the four public
    /// getters must test for null.
    /// </summary>
    private IVariableAddrInfo[] getAddrInfoArray(List<DSCVariableConfig> varConfig)
    {
      if (varConfig.Count == 0)
      {
        return null;
      }
      // The array's runtime type is DSCVariableAddrInfo[]. Through array covariance, storing an
      // AddrInfo of any other IVariableAddrInfo type throws ArrayTypeMismatchException.
      IVariableAddrInfo[] addrInfoArray = new DSCVariableAddrInfo[varConfig.Count];
      for (int i = 0; i < varConfig.Count; i++)
      {
        addrInfoArray[i] = varConfig[i].AddrInfo;
      }
      return addrInfoArray;
    }

    /// <summary>
    /// Keeps the order of the input list and matches board names by ordinal string equality. An
    /// empty input gives a new empty list.
    /// </summary>
    private List<DSCVariableConfig> getAddrInfoFiltered(string boardName, List<DSCVariableConfig> varConfig)
    {
      if (varConfig.Count == 0)
      {
        return new List<DSCVariableConfig>();
      }
      List<DSCVariableConfig> filteredConfig = new List<DSCVariableConfig>();
      foreach (DSCVariableConfig vc in varConfig)
      {
        if (vc.BoardName == boardName)
        {
          filteredConfig.Add(vc);
        }
      }
      return filteredConfig;
    }

    public List<DSCVariableConfig> VarConfigForID
    {
      get
      {
        return varConfigForID;
      }
    }

    public List<DSCVariableConfig> VarConfigForSERVICE
    {
      get
      {
        return varConfigForSERVICE;
      }
    }

    public List<DSCVariableConfig> VarConfigForDATA1
    {
      get
      {
        return varConfigForDATA1;
      }
    }

    public List<DSCVariableConfig> VarConfigForDATA2
    {
      get
      {
        return varConfigForDATA2;
      }
    }

    public int HostServiceId
    {
      get
      {
        return hostServiceId;
      }
    }

    public IBusDAQReceiver BusDAQReceiver
    {
      get
      {
        return this.busDAQReceiver;
      }
    }

    // Private Data:
    private List<DSCVariableConfig> varConfigForID;
    private List<DSCVariableConfig> varConfigForSERVICE;
    private List<DSCVariableConfig> varConfigForDATA1;
    private List<DSCVariableConfig> varConfigForDATA2;
    private int hostServiceId;
    private IBusDAQReceiver busDAQReceiver;
  }

  /// <summary>
  /// Gives access to captured bus frames and converts between time bases: application time in
  /// seconds, and host tick counts measured from the online start or from the latest DAQ start. The
  /// -1 values set in both constructors mark offsets and timestamps that are not yet known.
  /// </summary>
  public class DSCBusDAQMessages : IBusDAQRawDataAccess
  {
    // Private Interface
    private DSCBusDAQMessages()
    {
      // Called only by Copy, which then fills busDaqEvents and BusMonitoringData. On its own it
      // leaves both null.
      this.AppTimeMinusHWTimeSync_PerfT = -1;
      this.AppTimeMinusHWTimeSync = false;
      this.HwTimeMinusHostTime_PerfT = -1;
      this.LastTargetTime = -1;
      this.LastTApp0 = -1.0;
    }

    // Public Interface
    public DSCBusDAQMessages(eBusType busType, IBusDAQEvents _busDaqEvents)
    {
      busDaqEvents = _busDaqEvents;
      // Each instance built this way gets a new monitoring data object created with 1000 and the
      // bus type. BusType later reads the type back from its ring buffer.
      BusMonitoringData = new DSCBusMonitoringData(1000, busType);
      this.AppTimeMinusHWTimeSync_PerfT = -1;
      this.AppTimeMinusHWTimeSync = false;
      this.HwTimeMinusHostTime_PerfT = -1;
      this.LastTargetTime = -1;
      this.LastTApp0 = -1.0;
    }

    public long AppTimeMinusHWTimeSync_PerfT { get; set; }
    public bool AppTimeMinusHWTimeSync { get; set; }

    public long HwTimeMinusHostTime_PerfT { get; set; }
    public long LastTargetTime { get; set; }
    public double LastTApp0 { get; set; }

    /// <summary>
    /// Runs the conversions with fixed inputs. The results land in locals and nothing is compared,
    /// so it can only fail by throwing. Its NotifyOnlineStart and NotifyDaqStart calls change the
    /// start timestamps that the later conversions read.
    /// </summary>
    static public void SelfTest()
    {
      DateTime datetime_1;

      DSCBusDAQMessages tdst = new DSCBusDAQMessages(eBusType.eBusTypeCAN, new DSCBusDAQEvents());

      Int64 tickDiff = 8640000000000000L;
      double tDiff = 0.0;

      tDiff = tdst.TSecFromI64(tickDiff);
      tickDiff = tdst.I64FromTSec(tDiff);

      tdst.RTSimTimeMinusHostTime_PerfT = 1200000000L;
      tdst.BusDaqEvents.NotifyOnlineStart(new DSCPCTimestamp(600000000L));
      // 
      double tic_appT = 240.0;
      double tic_pcOnlineT = -1.0;
      tdst.ApplicationTime2PCOnlineT(tic_appT, out tic_pcOnlineT);
      tdst.BusDaqEvents.NotifyOnlineStart(new DSCPCTimestamp(new DateTime(2010, 4, 1).Ticks));    // 1.4.2010

      Int64 pcOnlineTicks = 0;
      tdst.DateTime_TS(pcOnlineTicks);
      datetime_1 = new DateTime(2010, 4, 1, 0, 0, 0);

      pcOnlineTicks = 60 * TimeSpan.TicksPerSecond;
      tdst.DateTime_TS(pcOnlineTicks);
      datetime_1 = new DateTime(2010, 4, 1, 0, 1, 0);

      pcOnlineTicks = 10 * 24 * 60 * 60 * TimeSpan.TicksPerSecond + 60 * TimeSpan.TicksPerSecond;
      tdst.DateTime_TS(pcOnlineTicks);
      datetime_1 = new DateTime(2010, 4, 11, 0, 1, 0);

      // simualte daq on progress
      Int64 highResT = 0;

      CPrecisionTimer pTimer = new CPrecisionTimer();

      highResT = pTimer.NowHighResTicks();
      tdst.BusDaqEvents.NotifyOnlineStart(new DSCPCTimestamp(-36000000000L + highResT));

      tdst.Now_PCOnlineTS();
      pTimer.NowHighResTicks();

      highResT = pTimer.NowHighResTicks();
      tdst.BusDaqEvents.NotifyDaqStart(new DSCPCTimestamp(-108000000000L + highResT));
      tdst.Now_PCDaqTS();
      pTimer.NowHighResTicks();

      datetime_1 = new DateTime(2020, 11, 11, 23, 59, 59);
      double ticks = datetime_1.Ticks;
      DateTime datetime_2 = new DateTime((long)ticks);
    }

    public string PlatformTypeDescription
    {
      get
      {
        return platformTypeDescription;
      }
      set
      {
        platformTypeDescription = value;
      }
    }

    public IBusDAQEvents BusDaqEvents
    {
      get
      {
        return this.busDaqEvents;
      }
    }

    /// <summary>
    /// The copy shares BusMonitoringData by reference, so both objects read the same frames. It
    /// gets its own event object from busDaqEvents.Copy() and its own perfTimer from the field
    /// initializer.
    /// </summary>
    public IBusDAQRawDataAccess Copy()
    {
      DSCBusDAQMessages copy = new DSCBusDAQMessages();
      copy.BusMonitoringData = this.BusMonitoringData;
      copy.CapturePoint_PerfT = this.CapturePoint_PerfT;
      copy.TransportDelayMax_PerfT = this.TransportDelayMax_PerfT;
      copy.targetTimeMinusHostTime_PerfT = this.targetTimeMinusHostTime_PerfT;

      copy.busDaqEvents = this.busDaqEvents.Copy();

      copy.PlatformTypeDescription = this.PlatformTypeDescription;

      copy.AppTimeMinusHWTimeSync_PerfT = AppTimeMinusHWTimeSync_PerfT;
      copy.AppTimeMinusHWTimeSync = AppTimeMinusHWTimeSync;

      copy.HwTimeMinusHostTime_PerfT = HwTimeMinusHostTime_PerfT;
      copy.LastTargetTime = LastTargetTime;
      copy.LastTApp0 = LastTApp0;

      return copy;
    }
    /// <summary>
    /// Offset added to the online start PerfT in ApplicationTime2PCOnlineT. It starts at -1 and is
    /// used as set.
    /// </summary>
    public long RTSimTimeMinusHostTime_PerfT
    {
      get
      {
        return this.targetTimeMinusHostTime_PerfT;
      }
      set
      {
        targetTimeMinusHostTime_PerfT = value;
      }
    }

    public long CapturePoint_PerfT
    {
      get
      {
        return this.capturePoint_PerfT;
      }
      set
      {
        capturePoint_PerfT = value;
      }
    }

    public long TransportDelayMax_PerfT
    {
      get
      {
        return this.transportDelayMax_PerfT;
      }
      set
      {
        transportDelayMax_PerfT = value;
      }
    }

    /// <summary>
    /// Converts 100 ns TimeSpan ticks to seconds; for example 25,000,000 ticks give 2.5 s.
    /// </summary>
    public double TSecFromI64(Int64 ts)
    {
      return ts / (double)TimeSpan.TicksPerSecond;
    }

    /// <summary>
    /// Inverse of TSecFromI64. The cast truncates toward zero, so 0.00000019 s gives 1 tick, not 2.
    /// </summary>
    public Int64 I64FromTSec(double tsec)
    {
      return (Int64)(tsec * TimeSpan.TicksPerSecond);
    }

    public bool ApplicationTime2PCOnlineT(double appTime, out double pcOnlineT)
    {
      // Adds the target-minus-host offset to the online start PerfT, converts the sum from ticks
      // to seconds and subtracts it from the application time. With an offset of 1,200,000,000 and
      // a start of 600,000,000 ticks the sum is 180 s, so an application time of 240 s becomes 60
      // s.
      pcOnlineT = appTime - this.TSecFromI64(this.targetTimeMinusHostTime_PerfT + this.BusDaqEvents.OnlineStartTimestamp.PerfT);
      return true;
    }

    public long Now_PCOnlineTS()
    {
      // A negative online start PerfT means no online start is known, so -1 is returned instead of
      // a difference.
      if (this.BusDaqEvents.OnlineStartTimestamp.PerfT < 0)
      {
        return -1;
      }
      long hostServiceT = this.perfTimer.NowHighResTicks();
      return hostServiceT - this.BusDaqEvents.OnlineStartTimestamp.PerfT;
    }

    public long Now_PCDaqTS()
    {
      // The DAQ start is tested for null, not for a negative PerfT as the online start is.
      if (this.BusDaqEvents.LatestDaqStartTimestamp == null)
      {
        return -1;
      }
      long hostServiceT = this.perfTimer.NowHighResTicks();
      return hostServiceT - this.BusDaqEvents.LatestDaqStartTimestamp.PerfT;
    }

    public DateTime DateTime_TS(long pcOnlineT)
    {
      // Treats pcOnlineT as 100 ns TimeSpan ticks added to the online start's DateTime; for
      // example 600,000,000 ticks give the start time plus 60 s.
      DateTime start = this.BusDaqEvents.OnlineStartTimestamp.DateTime;
      TimeSpan pcOnlineTimeSpan = new TimeSpan(pcOnlineT);
      return start + pcOnlineTimeSpan;
    }

    /// <summary>
    /// PCOnlineTSFromPerfT and PerfTFromPCOnlineTS are an inverse pair that subtract or add the
    /// online start PerfT. Both return -1 when no online start is known.
    /// </summary>
    public long PCOnlineTSFromPerfT(long perfT)
    {
      if (this.BusDaqEvents.OnlineStartTimestamp.PerfT < 0)
      {
        return -1;
      }
      return perfT - this.BusDaqEvents.OnlineStartTimestamp.PerfT;
    }

    public long PerfTFromPCOnlineTS(long pcOnlineT)
    {
      if (this.BusDaqEvents.OnlineStartTimestamp.PerfT < 0)
      {
        return -1;
      }
      return pcOnlineT + this.BusDaqEvents.OnlineStartTimestamp.PerfT;
    }

    public long PCDaq_TS(Int64 pcOnlineT)
    {
      if (this.BusDaqEvents.LatestDaqStartTimestamp == null)
      {
        return -1;
      }
      // Rebases an online-relative time onto the latest DAQ start by subtracting the DAQ start's
      // distance from the online start. With online start 1000, DAQ start 1500 and pcOnlineT 800
      // the result is 300.
      return pcOnlineT - (this.BusDaqEvents.LatestDaqStartTimestamp.PerfT - this.BusDaqEvents.OnlineStartTimestamp.PerfT);
    }

    public IBusMonitoringData BusMonitoringData
    {
      get
      {
        return busMonitoringData;
      }
      set
      {
        busMonitoringData = value;
      }
    }

    public uint NumMessages()
    {
      // Number of frames currently in the shared ring buffer, which the frame getters index into.
      return this.BusMonitoringData.MonitoringRingBuffer.Count;
    }

    public eBusType BusType
    {
      get
      {
        return this.busMonitoringData.MonitoringRingBuffer.BusType;
      }
    }

    /// <summary>
    /// The frame comes back as a copy. When a frame exists, its application timestamp is converted
    /// to online seconds in pcGlobalTimeStamp; when it is null, the ref argument keeps the caller's
    /// value.
    /// </summary>
    public ICanFrame GetCanFrame(uint index, ref double pcGlobalTimeStamp)
    {
      ICanFrame canFrame = this.BusMonitoringData.GetCopyOfCanFrame(index);
      if (canFrame != null)
      {
        ApplicationTime2PCOnlineT(canFrame.ApplicationTimestamp, out pcGlobalTimeStamp);
      }
      return canFrame;
    }

    /// <summary>
    /// Same pattern as GetCanFrame, for LIN frames.
    /// </summary>
    public ILinFrame GetLinFrame(uint index, ref double pcGlobalTimeStamp)
    {
      ILinFrame linFrame = this.BusMonitoringData.GetCopyOfLinFrame(index);
      if (linFrame != null)
      {
        ApplicationTime2PCOnlineT(linFrame.ApplicationTimestamp, out pcGlobalTimeStamp);
      }
      return linFrame;
    }

    /// <summary>
    /// Same pattern again, for FlexRay frames.
    /// </summary>
    public IFlxFrame GetFlxFrame(uint index, ref double pcGlobalTimeStamp)
    {
      IFlxFrame flxFrame = this.BusMonitoringData.GetCopyOfFlxFrame(index);
      if (flxFrame != null)
      {
        ApplicationTime2PCOnlineT(flxFrame.ApplicationTimestamp, out pcGlobalTimeStamp);
      }
      return flxFrame;
    }
    /// <summary>
    /// Used only by Now_PCOnlineTS and Now_PCDaqTS. Its ticks are subtracted directly from the
    /// start timestamps' PerfT.
    /// </summary>
    private CPrecisionTimer perfTimer = new CPrecisionTimer();
    private long targetTimeMinusHostTime_PerfT = -1;

    private long capturePoint_PerfT = -1;
    private long transportDelayMax_PerfT = -1;

    // Private data
    private IBusDAQEvents busDaqEvents;
    private IBusMonitoringData busMonitoringData;
    private string platformTypeDescription = "";
  }

  /// <summary>
  /// Tracks one variable's current value, the last backed-up value and a pending write, so that
  /// ValueHasChanged reports a change only when both snapshots are valid and differ.
  /// </summary>
  public class DSCValueAccessConfig
  {
    public DSCValueAccessConfig(string platformName, string variablePath, IValueChangedReceiver valueChangedReceiver)
    {
      // Both validity flags start false, so ValueHasChanged reports nothing until a valid value
      // has been backed up and a current value is valid again.
      FirstNotificationFlag = true;

      PreviousValueValid = false;
      CurrentValueValid = false;

      WriteRequest = false;
      ValueToWrite = 0.0;
      ValueChangedReceiver = valueChangedReceiver;

      VarConfig = new DSCVariableConfig(platformName, variablePath);
      // previousVarConfig has no path; it serves only as the holder for the backed-up AddrInfo.
      previousVarConfig = new DSCVariableConfig(platformName, null); //last value of varConfig
    }

    /// <summary>
    /// Copies the flags and the receiver reference, but copies the variable configs' contents into
    /// this instance's own objects. ValueToWrite is copied by reference.
    /// </summary>
    public void shallowCopyFrom(DSCValueAccessConfig source)
    {
      this.FirstNotificationFlag = source.FirstNotificationFlag;

      this.PreviousValueValid = source.PreviousValueValid;
      this.CurrentValueValid = source.CurrentValueValid;

      this.WriteRequest = source.WriteRequest;
      this.ValueToWrite = source.ValueToWrite;

      this.ValueChangedReceiver = source.ValueChangedReceiver;

      VarConfig.copyFrom(source.VarConfig);
      previousVarConfig.copyFrom(source.previousVarConfig);
    }

    public void inspect(string callerString)
    {
      string tt = VarConfig.VariablePath;
    }

    /// <summary>
    /// Returns false unless both snapshots are valid. Otherwise it compares type and value of the
    /// current and backed-up AddrInfo with a tolerance of 0.00001 and reports a change when they
    /// differ.
    /// </summary>
    public bool ValueHasChanged()
    {
      if (!PreviousValueValid ||
          !CurrentValueValid)
      {
        return false;
      }
      return !(VarConfig.AddrInfo.equalTypeAndValue(previousVarConfig.AddrInfo, 0.00001));
    }

    /// <summary>
    /// Keeps the last valid value after a failed read, so the next valid read is still compared
    /// against it.
    /// </summary>
    public void backupIfCurrentValueValid()
    {
      if (CurrentValueValid)
      {
        backup();
      }
    }

    /// <summary>
    /// Backing up after a new value is stored but before ValueHasChanged runs would compare the
    /// value with its own copy and report no change, so this must come after the check.
    /// </summary>
    public void backup()
    {
      this.PreviousValueValid = this.CurrentValueValid;
      previousVarConfig.AddrInfo.copyFrom(VarConfig.AddrInfo);
    }

    public bool FirstNotificationFlag
    {
      set
      {
        firstNotificationFlag = value;
      }
      get
      {
        return firstNotificationFlag;
      }
    }

    /// <summary>
    /// Private: only backup and shallowCopyFrom change it.
    /// </summary>
    private bool PreviousValueValid
    {
      set
      {
        previousValueValid = value;
      }
      get
      {
        return previousValueValid;
      }
    }

    public bool CurrentValueValid
    {
      set
      {
        currentValueValid = value;
      }
      get
      {
        return currentValueValid;
      }
    }

    /// <summary>
    /// Returns the boxed value from the field that matches VariableType: ulong for unsigned
    /// integers, long for signed integers, double for floats, and null for other types.
    /// </summary>
    public object CurrentValue
    {
      get
      {
        if (VarConfig.AddrInfo.isSupportedUnsignedIntType(VarConfig.VariableType))
        {
          return VarConfig.AddrInfo.ValueU64;
        }
        else if (VarConfig.AddrInfo.isSupportedSignedIntType(VarConfig.VariableType))
        {
          return VarConfig.AddrInfo.ValueS64;
        }
        else if (VarConfig.AddrInfo.isSupportedFloatType(VarConfig.VariableType))
        {
          return VarConfig.AddrInfo.ValueDbl;
        }
        else
        {
          return null;
        }
      }
      set
      {
        // Convert.To* throws for values outside the target range; for example -1 on an unsigned
        // variable gives OverflowException. For unsupported types the value is dropped without
        // error.
        if (VarConfig.AddrInfo.isSupportedUnsignedIntType(VarConfig.VariableType))
        {
          VarConfig.AddrInfo.ValueU64 = Convert.ToUInt64(value);
        }
        else if (VarConfig.AddrInfo.isSupportedSignedIntType(VarConfig.VariableType))
        {
          VarConfig.AddrInfo.ValueS64 = Convert.ToInt64(value);
        }
        else if (VarConfig.AddrInfo.isSupportedFloatType(VarConfig.VariableType))
        {
          VarConfig.AddrInfo.ValueDbl = Convert.ToDouble(value);
        }
      }
    }

    public bool WriteRequest
    {
      set
      {
        writeRequest = value;
      }
      get
      {
        return writeRequest;
      }
    }

    /// <summary>
    /// Boxed value, 0.0 until set. It is stored as given, without conversion.
    /// </summary>
    public object ValueToWrite
    {
      set
      {
        valueToWrite = value;
      }
      get
      {
        return valueToWrite;
      }
    }

    public IValueChangedReceiver ValueChangedReceiver
    {
      set
      {
        valueChangedReceiver = value;
      }
      get
      {
        return valueChangedReceiver;
      }
    }

    public DSCVariableConfig VarConfig
    {
      get
      {
        return varConfig;
      }
      set
      {
        varConfig = value;
      }
    }

    // Private Data
    private DSCVariableConfig varConfig;
    private DSCVariableConfig previousVarConfig;

    private bool firstNotificationFlag;

    private bool previousValueValid;
    private bool currentValueValid;

    private bool writeRequest;
    private object valueToWrite;

    private IValueChangedReceiver valueChangedReceiver;
  }
}
