/*
 * Declares platform details as settable properties: connection state, interface identity, bus
 * timing, serial number and LIN protocol version. It also declares variable resolution and
 * board-name lookups, and so mirrors much of IPlatformInformationAccess. There, the same values
 * come through bool getters with ref or out parameters.
 */
using System.Collections.Generic;

using torneTec.PlatformManagement.Automation;

namespace torneTec.CmnDSValueAccess
{
  public interface IPlatformInfoUnitTest
  {
    bool IsVirtual { get; set; } 

    bool Connected { get; set; } 

    bool Active { get; set; }

    int SerialNumber { get; set; }

    string SerialNumberString { get; set; }

    string InterfaceName { get; set; }

    string VendorName { get; set; }

    int ControllerIndex { get; set; } 

    string ApplicationImageFilePath { get; set; } 

    string IPAdress { get; set; } 

    PlatformType PlatformType { get; set; } 

    InterfaceConnectionType ConnectionType { get; set; } 

    /// <summary>
    /// The config is passed by ref so that an implementation can write resolved fields back; the
    /// bool reports success.
    /// </summary>
    bool resolveScalarVariable(ref DSCVariableConfig varConfig);

    bool resolveScalarMPVariable(ref DSCVariableConfig varConfig);

    string MPBoardName(string processorName);

    /// <summary>
    /// Board names come back through an out list, and the bool gives the result of the call.
    /// </summary>
    bool getMPBoardNames(string platformName, out List<string> boardNames);

    string SPBoardName { get; }

    string SPProcessorName { get; }

    byte BTR0 { get; set; }

    byte BTR1 { get; set; }

    int Baudrate { get; set; }

    int LINProtocolMajorVersion { get; set; }

    int LINProtocolMinorVersion { get; set; }

    IDSCPlatformInfo GetPlatformConfiguration();
  }  
}
