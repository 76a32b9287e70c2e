/*
 * Gives other code read access to one named experiment platform: its type, its connection and
 * interface settings, the files of its loaded application, and the target addresses of its
 * variables. The constructor and the ToolOnline setter look the platform object up and refill the
 * shared DSCPlatformInfo through one of the Create...Mappings builders. Later queries either read
 * that cached info directly or go through getProperty. getProperty runs getPropertyInternal
 * synchronously on the main-thread SynchronizationContext, and getPropertyInternal leaves its
 * result in a private field that the public getter then copies out. Variable resolution takes the
 * same main-thread route and fills the caller's DSCVariableConfig in place.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using torneTec.CmnDSValueAccessCore;

using torneTec.Common.BasicVarDesc;

using torneTec.Common.InterfaceDefinitions.ComponentManagementLib;
using torneTec.Common.InterfaceDefinitions.DeviceInterfacesLib;
using torneTec.InterfaceDefinitions.PlatformManagement;
using torneTec.PlatformManagement.Automation;

using System.Net.NetworkInformation;

using torneTec.Common.ServiceProviderInterfaces;
using torneTec.Common.ServiceProvider;

namespace torneTec.CmnDSValueAccess
{
    internal partial class DSCPlatformObjectAccessHelper : IPlatformInformationAccess
    {
        /// <summary>
        /// Names the properties getPropertyInternal can read. The values are explicit and not
        /// contiguous, and each one is boxed to object on its way through
        /// SynchronizationContext.Send.
        /// </summary>
        internal enum PlatformProperty
        {
            SerialNumber = 0,
            IPAddress = 1,
            ConnectionState = 3,
            Baudrate = 4,
            BTR0 = 5,
            BTR1 = 6,
            ControllerIndex = 7,
            IsVirtual = 8,
            VendorName = 9,
            InterfaceName = 10,
            LINProtocolVersion = 12,
            SerialNumberString = 13,
        };

        /// <summary>
        /// Every call into the platform object model that goes through Send runs on this context.
        /// The caller blocks until the callback returns, so results written to fields by the
        /// callback are already there when Send returns.
        /// </summary>
        readonly private SynchronizationContext mainThreadSyncContext;

        /// <summary>
        /// Reused by getAliveByPing for every liveness probe; the options object is passed as
        /// constructed.
        /// </summary>
        readonly private Ping ping;
        readonly private PingOptions pingOptions;

        /// <summary>
        /// Source of platform objects for getPlatformObject. The constructor must set it before the
        /// first lookup, because getPlatformObject fails with a logged error while it is null.
        /// </summary>
        readonly private IExperimentPlatformAccess platformAccess;
       

        /// <summary>
        /// Shared mapping state: board names, file paths, variable descriptions and the platform
        /// type. It is built once in the constructor and partly cleared and refilled each time
        /// ToolOnline is assigned.
        /// </summary>
        readonly private DSCPlatformInfo platformInfo;
        readonly private DSCTimestampSync timeSync;

        /// <summary>
        /// Result fields written by getPropertyInternal on the main thread and read back by the
        /// matching public getter right after Send returns. A field holds only the last value read,
        /// not a per-caller value.
        /// </summary>
        private byte btr0;
        private byte btr1;
        private bool connected;
        private bool isVirtual;
        private int serialNumber;
        private string serialNumberString;
        private bool toolOnline;
        /// <summary>
        /// The -1 and empty-string starting values stand for "not read yet". Several getters reset
        /// their field to such a value before each read.
        /// </summary>
        private int baudrate = -1;
        private int controllerIndex = -1;
        private string interfaceName = "";
        private string internetProtocolAddress = "";
        private int linProtocolMajorVersion = -1;
        private int linProtocolMinorVersion = -1;
        private string vendorName = "";

        /// <summary>
        /// Throws if the platform name cannot be resolved at all. Assigning ToolOnline at the end
        /// builds the mappings right away when toolOnline is true.
        /// </summary>
        public DSCPlatformObjectAccessHelper (string platformName, IExperimentPlatformAccess platformObjectAccess, SynchronizationContext mainThreadSyncContext, bool toolOnline, bool toolMeasures)
        {
            // Both fields have to be set before the lookup and before the ToolOnline assignment:
            // getPlatformObject needs platformAccess, and the setter marshals through
            // mainThreadSyncContext.
            this.platformAccess = platformObjectAccess;
            this.mainThreadSyncContext = mainThreadSyncContext;

            // getPlatformObject logs a lookup failure and returns false instead of throwing; here
            // that false becomes the constructor's exception.
            IPlatformObject newObject;
            if (!getPlatformObject(platformName, out newObject))
                throw new Exception("Platform " + platformName + " not found.");
            // The initial platform type comes from the object's provided type. For Scalexio this
            // is later refined to Ds2510 by the ToolOnline setter if the application contains a
            // DS2510 device.
            this.platformInfo = new DSCPlatformInfo (platformName, newObject, EnumConvert(newObject));
            
            // One Ping instance is created per helper and kept for its whole lifetime.
            this.ping = new Ping();
            this.pingOptions = new PingOptions();

            // This assignment goes through the property setter, so passing true triggers a second
            // lookup and a full mapping build before the constructor returns.
            this.ToolOnline = toolOnline;
            this.ToolMeasures = toolMeasures;
        }

        public DSCTimestampSync TimeSync
        {
            get { return timeSync; }
        }

        /// <summary>
        /// Each of these three lookups is delegated to platformInfo, keyed by the sub-platform
        /// name. The values they return are those stored by the last mapping build.
        /// </summary>
        public string BoardName(string subPlatformName)
        {
            return platformInfo.GetBoardNameFor(subPlatformName);
        }
        public double BaseTaskSamplingPeriod (string subPlatformName)
        {
            return platformInfo.GetBaseTaskSamplingPeriodFor(subPlatformName);
        }
        public int ServiceId(string subPlatformName)
        {
            return platformInfo.GetServiceIDFor(subPlatformName);
        }

        /// <summary>
        /// Returns the live shared instance, so callers see later refills made by the ToolOnline
        /// setter.
        /// </summary>
        public IDSCPlatformInfo GetPlatformConfiguration ()
        {
            return this.platformInfo;
        }

        /// <summary>
        /// Assigning true re-resolves the platform object and rebuilds all mapping data. Assigning
        /// false only partly clears it. Errors are logged with code 1 and are never rethrown to the
        /// assigner.
        /// </summary>
        public bool ToolOnline
        {
            get
            {
                return this.toolOnline;
            }
            set
            {
                // The flag is stored before the rebuild is tried, so it reads true even when the
                // rebuild below fails.
                this.toolOnline = value;
                if (this.toolOnline)
                {
                    try
                    {
                        // The bool result is not checked. A failed lookup leaves platformObject
                        // null, and EnumConvert then throws into the catch below, after
                        // PartialClear has already run.
                        IPlatformObject platformObject;
                        getPlatformObject(platformInfo.PlatformName, out platformObject);
                        // Clears the old mapping before the new object and type are stored, so no
                        // builder ever sees data left from the previous platform object.
                        platformInfo.PartialClear();
                        platformInfo.PlatformObject = platformObject;
                        platformInfo.PlatformType = EnumConvert(platformObject);
                        // Chooses the builder: Mpm goes to CreateMPMappings. Scalexio goes to
                        // CreateScalexioMappings, unless its application holds a DS2510 device, in
                        // which case it goes to CreateSPMappings. Every other type goes to
                        // CreateSPMappings. Each builder runs synchronously on the main thread.
                        if (platformObject.ProvidedPlatformType == PlatformType.Mpm)
                            mainThreadSyncContext.Send(this.CreateMPMappings, null);
                        else if (platformObject.ProvidedPlatformType == PlatformType.Scalexio)
                            if (isds2510())
                            {
                                // The type is overwritten before CreateSPMappings runs, because
                                // that builder looks for Ds2510 to take the IP-address branch.
                                platformInfo.PlatformType = PlatformInfoType.Ds2510;
                                mainThreadSyncContext.Send(this.CreateSPMappings, null);
                            }
                            else
                                mainThreadSyncContext.Send(this.CreateScalexioMappings, null);
                        else
                            mainThreadSyncContext.Send(this.CreateSPMappings, null);
                    }
                    catch (Exception exception)
                    {
                        // Exceptions thrown inside the builders come back through Send and are
                        // logged here with code 1, so a failed rebuild leaves platformInfo partly
                        // filled.
                        logError("Create...Mappings Exception " + exception.Message, 1);
                    }
                }
                else
                {
                    platformInfo.PartialClear();
                }
            }
        }

        /// <summary>
        /// Plain stored flag; nothing in this class reads it.
        /// </summary>
        public bool ToolMeasures { get; set; }

        /// <summary>
        /// The platformName argument is not consulted. The list comes from the current
        /// platformInfo, and the method returns true in every case.
        /// </summary>
        public bool GetChildBoardNames(string platformName, out List<string> boardNames)
        {
            boardNames = this.platformInfo.GetChildBoardNames();
            return true;
        }

        /// <summary>
        /// Like GetChildBoardNames, it ignores platformName and always reports success.
        /// </summary>
        public bool GetChildApplUUIDS(string platformName, out List<string> uuids)
        {
            uuids = this.platformInfo.GetChildApplicationUUIDs();
            return true;
        }

        public bool doNotUseDownloadManager()
        {
            PlatformInfoType pt;
            getPlatformType(out pt);
            switch (pt)
            {
                case PlatformInfoType.Scalexio:
                case PlatformInfoType.Ds2510:
                    return true;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Maps the platform manager's type enum onto this library's PlatformInfoType. Any type not
        /// listed, Ds2510 included, becomes None; Ds2510 is only ever set explicitly by the
        /// ToolOnline setter.
        /// </summary>
        private PlatformInfoType EnumConvert (IPlatformObject pObject)
        {
            switch (pObject.ProvidedPlatformType)
            {
                case PlatformType.Mabx:
                    return PlatformInfoType.MABX;
                case PlatformType.Ds1005:
                    return PlatformInfoType.Ds1005;
                case PlatformType.Mpm:
                    return PlatformInfoType.MultiProcessor;
                case PlatformType.CanMon:
                    return PlatformInfoType.CanMonitoring;
                case PlatformType.LinMon:
                    return PlatformInfoType.LinMonitoring;
                case PlatformType.FlexRayMon:
                    return PlatformInfoType.FlexRayMonitoring;
                case PlatformType.Scalexio:
                    return PlatformInfoType.Scalexio;
                case PlatformType.Ds1006:
                    return PlatformInfoType.Ds1006;
                default:
                    return PlatformInfoType.None;
            }
        }

        /// <summary>
        /// Reports whether the current platform object's variable description lists a device whose
        /// TypeName is exactly "DS2510". The comparison is case-sensitive. A missing variable
        /// description gives false.
        /// </summary>
        private bool isds2510()
        {
            // Reads platformInfo.PlatformObject, so it has to be called after the ToolOnline
            // setter has stored the new object.
            _Device devicePlatform = (_Device)this.platformInfo.PlatformObject.PoInternalInterfaces;
            
            IVDVariableDescription vd = (IVDVariableDescription)devicePlatform.VariableDescription;

            if (vd != null)
            {
                foreach (IVDDeviceInfo dInfo in (IVDDeviceInfos)vd.DeviceInfos)
                {
                    if (dInfo.TypeName == "DS2510")
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// All diagnostics go to one source tag. Each call site passes its own error code, 1
        /// through 16, so a log entry can be traced back to its caller.
        /// </summary>
        private void logError(string text, long errorCode)
        {
            DiagnosticOutput.DiagnosticMessage("PlatformPropertyAccess", text, errorCode);
        }

        /// <summary>
        /// Informational messages use -1 as the code, which keeps them apart from the positive
        /// error codes of logError.
        /// </summary>
        private void logInfo(string text)
        {
            DiagnosticOutput.DiagnosticMessage("PlatformPropertyAccess", text, -1L);
        }


        /// <summary>
        /// Turns every failure into a logged error with code 2, a null out value and a false
        /// result: a missing access object, a null returned by GetPlatform, or an exception thrown
        /// by GetPlatform.
        /// </summary>
        private bool getPlatformObject(string platformName, out IPlatformObject platformObject)
        {
            try
            {
                // The exception is thrown only so that the shared catch block below logs it and
                // produces the false result.
                if (this.platformAccess == null)
                    throw new Exception("Argument this.platformAccess null.");
                platformObject = platformAccess.GetPlatform(platformName);
                if (platformObject == null)
                    throw new Exception("GetPlatformObject returned null.");
                return true;
            }
            catch (Exception exception)
            {
                logError("getPlatformObject Exception " + exception.Message, 2);
                platformObject = null;
                return false;
            }
        }

        /// <summary>
        /// Runs getPropertyInternal on the main thread and blocks until it is done. Exceptions
        /// rethrown by getPropertyInternal reach the public getters, whose catch blocks turn them
        /// into a false result. The platform object fetched here is not passed on;
        /// getPropertyInternal reads platformInfo.PlatformObject instead.
        /// </summary>
        private void getProperty (PlatformProperty propertyEnum)
        {
            IPlatformObject platformObject;
            getPlatformObject(platformInfo.PlatformName, out platformObject);
            // The enum value is boxed here and unboxed again inside getPropertyInternal.
            mainThreadSyncContext.Send(this.getPropertyInternal, propertyEnum);
        }

        /// <summary>
        /// LIN monitoring platforms only. Any other type makes getPropertyInternal throw "not
        /// supported", which leads to -1/-1 and false. A LIN protocol version that is not mapped
        /// gives -1/-1 but still returns true.
        /// </summary>
        public bool getLINProtocolVersion(ref int protocolMajorVersion, ref int protocolMinorVersion)
        {
            try
            {
                // The sequence is the same in every getter below: fill the private field on the
                // main thread, then copy it to the ref argument. On failure the argument gets the
                // type's fallback value.
                this.getProperty(PlatformProperty.LINProtocolVersion);
                protocolMajorVersion = this.linProtocolMajorVersion;
                protocolMinorVersion = this.linProtocolMinorVersion;
                return true;
            }
            catch (Exception exception)
            {
                logError("getLINProtocolVersion Exception " + exception.Message, 3);
                protocolMajorVersion = -1;
                protocolMinorVersion = -1;
                return false;
            }
        }

        /// <summary>
        /// Supported for CAN, LIN and FlexRay monitoring. On failure isVirtual is false, so false
        /// alone does not tell a real interface apart from a failed query.
        /// </summary>
        public bool getIsVirtual(ref bool isVirtual)
        {
            try
            {
                this.getProperty(PlatformProperty.IsVirtual);
                isVirtual = this.isVirtual;
                return true;
            }
            catch (Exception exception)
            {
                logError("getIsVirtual Exception " + exception.Message, 4);
                isVirtual = false;
                return false;
            }
        }
        /// <summary>
        /// Supported for the three bus-monitoring types. On failure the result is an empty string.
        /// </summary>
        public bool getVendorName(ref string vendorName)
        {
            try
            {
                this.getProperty(PlatformProperty.VendorName);
                vendorName = this.vendorName;
                return true;
            }
            catch (Exception exception)
            {
                logError("getVendorName Exception " + exception.Message, 5);
                vendorName = "";
                return false;
            }
        }

        public bool getInterfaceName(ref string interfaceName)
        {
            try
            {
                this.getProperty(PlatformProperty.InterfaceName);
                interfaceName = this.interfaceName;
                return true;
            }
            catch (Exception exception)
            {
                logError("getInterfaceName Exception " + exception.Message, 6);
                interfaceName = "";
                return false;
            }
        }

        /// <summary>
        /// Supported for the three bus-monitoring types. Automatic interface assignment reports 0;
        /// failure reports -1.
        /// </summary>
        public bool getControllerIndex(ref int controllerIndex)
        {
            try
            {
                this.getProperty(PlatformProperty.ControllerIndex);
                controllerIndex = this.controllerIndex;
                return true;
            }
            catch (Exception exception)
            {
                logError("getControllerIndex Exception " + exception.Message, 7);
                controllerIndex = -1;
                return false;
            }
        }

        /// <summary>
        /// On failure the result is 0, the same value used for a virtual CAN interface and for a
        /// serial that cannot be parsed, so 0 on its own is ambiguous.
        /// </summary>
        public bool getSerialNumber(ref int serialNumber)
        {
            try
            {
                this.getProperty(PlatformProperty.SerialNumber);
                serialNumber = this.serialNumber;
                return true;
            }
            catch (Exception exception)
            {
                logError("getSerialNumber Exception " + exception.Message, 8);
                serialNumber = 0;
                return false;
            }
        }

        /// <summary>
        /// FlexRay monitoring only. Unlike the name getters, failure gives null rather than an
        /// empty string.
        /// </summary>
        public bool getSerialNumberString(ref string serialNumberString)
        {
            try
            {
                this.getProperty(PlatformProperty.SerialNumberString);
                serialNumberString = this.serialNumberString;
                return true;
            }
            catch (Exception exception)
            {
                logError("getSerialNumberString Exception " + exception.Message, 9);
                // Null here, in contrast to the empty string used by getVendorName and
                // getInterfaceName.
                serialNumberString = null;
                return false;
            }
        }
        /// <summary>
        /// Reads the IP address from the platform information for any platform type. On failure the
        /// address is null.
        /// </summary>
        public bool getIPAdress (ref string internetProtocolAddress)
        {
            try
            {
                this.getProperty(PlatformProperty.IPAddress);
                internetProtocolAddress = this.internetProtocolAddress;
                return true;
            }
            catch (Exception exception)
            {
                logError("getIPAdress Exception " + exception.Message, 10);
                internetProtocolAddress = null;
                return false;
            }
        }

        /// <summary>
        /// Both of these return cached mapping values without going to the main thread.
        /// NetConnection is set by CreateSPMappings.
        /// </summary>
        public bool getInterfaceConnectionType(out bool netConnection)
        {
            netConnection = this.platformInfo.NetConnection;
            return true;
        }

        /// <summary>
        /// The type comes from the constructor or from the last ToolOnline rebuild, which may have
        /// turned Scalexio into Ds2510.
        /// </summary>
        public bool getPlatformType(out PlatformInfoType platformType)
        {
            platformType = this.platformInfo.PlatformType;
            return true;
        }

        /// <summary>
        /// Returns false both when the platform reports itself disconnected and when the query
        /// fails with an exception.
        /// </summary>
        public bool getConnected()
        {
            try
            {
                this.getProperty(PlatformProperty.ConnectionState);
                return this.connected;
            }
            catch (Exception exception)
            {
                // Connection failures are logged with code 11 and then collapse into the same
                // false as an actual disconnect.
                logError("getConnected Exception " + exception.Message, 11);
                return false;
            }
        }


        /// <summary>
        /// CAN or LIN monitoring only. Both the field and the argument are preset to -1, so a
        /// failed query leaves -1 in baudRate even though the catch does not touch the argument.
        /// </summary>
        public bool getBaudrate (ref int baudRate)
        {
            try
            {
                // The reset keeps a baud rate from an earlier successful call from ever showing up
                // in a later one.
                this.baudrate = -1;
                baudRate = -1;
                this.getProperty(PlatformProperty.Baudrate);
                baudRate = this.baudrate;
                return true;
            }
            catch (Exception exception)
            {
                logError("getBaudrate Exception " + exception.Message, 12);
                return false;
            }
        }

        /// <summary>
        /// CAN monitoring only. The field and argument are preset to 0, so a failed or unsupported
        /// query leaves 0 behind together with a false result.
        /// </summary>
        public bool getBTR0(ref byte btr0)
        {
            try
            {
                this.btr0 = 0;
                btr0 = 0;
                this.getProperty(PlatformProperty.BTR0);
                btr0 = this.btr0;
                return true;
            }
            catch (Exception exception)
            {
                logError("getBTR0 Exception " + exception.Message, 13);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as getBTR0, reading BTR1 from the CAN settings.
        /// </summary>
        public bool getBTR1(ref byte btr1)
        {
            try
            {
                this.btr1 = 0;
                btr1 = 0;
                this.getProperty(PlatformProperty.BTR1);
                btr1 = this.btr1;
                return true;
            }
            catch (Exception exception)
            {
                logError("getBTR1 Exception " + exception.Message, 14);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when an ICMP echo to the platform's IP address succeeds within 500 ms.
        /// Any exception is logged with code 15 and gives false.
        /// </summary>
        public bool getAliveByPing ()
        {
            try
            {
                String internetProtocolAddress = null;
                // The result of getIPAdress is ignored. On failure the address stays null,
                // Ping.Send throws ArgumentNullException, and that exception lands in the catch
                // below, giving false.
                this.getIPAdress(ref internetProtocolAddress);

                byte[] buffer = new byte[32];

                // Sends 32 zero bytes with a 500 ms timeout. Send blocks the calling thread until
                // a reply arrives or the timeout expires.
                PingReply reply = this.ping.Send(internetProtocolAddress, 500, buffer, this.pingOptions);
                
                // Timeouts and unreachable hosts come back as reply statuses other than Success
                // and fall through to false without any logging.
                if (reply.Status == IPStatus.Success)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                logError("getAliveByPing Exception " + exception.Message, 15);
            }

            return false;
        }

        /// <summary>
        /// Both file getters return the cached paths assembled by CreateSPMappings and always
        /// report success. Before a mapping build they return whatever platformInfo holds at that
        /// time.
        /// </summary>
        public bool GetApplicationImageFilePath (ref string _applicationImageFilePath)
        {
            _applicationImageFilePath = this.platformInfo.ApplicationImageFilePath;
            return true;
        }

        public bool getSDFFilePath(ref string _sdfFilePath)
        {
            _sdfFilePath = this.platformInfo.SDFFilePath;
            return true;
        }

        
        /// <summary>
        /// Chooses a resolver by platform type and runs it synchronously on the main thread; the
        /// resolver fills variableConfig in place. The method always returns true. Exceptions from
        /// the resolvers are not caught here, so the AddrInfo Valid flag is the success indicator.
        /// </summary>
        public bool ResolveScalarVariable(ref DSCVariableConfig variableConfig )
        {
            // Ds2510, MABX, Ds1005, Ds1006 and None all fall to the default single-processor
            // resolver.
            switch (platformInfo.PlatformType)
            {
                case PlatformInfoType.MultiProcessor:
                    mainThreadSyncContext.Send(resolveMPVariable, variableConfig);
                    break;
                case PlatformInfoType.Scalexio:
                    mainThreadSyncContext.Send(resolveScalexioMCVariable, variableConfig);
                    break;
                // Bus-monitoring platforms have no variable description, so the configuration is
                // left exactly as it came in.
                case PlatformInfoType.CanMonitoring:
                    break;
                case PlatformInfoType.LinMonitoring:
                    break;
                case PlatformInfoType.FlexRayMonitoring:
                    break;
                default:
                    mainThreadSyncContext.Send(resolveSPVariable, variableConfig);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Looks up trcPath in the given variable description and writes the address, offset, type
        /// and dereference depth into myaddrInfo. Any missing piece throws, and the earlier reset
        /// leaves Valid false in that case.
        /// </summary>
        private void resolveVariableInternal(string trcPath, IVDVariableDescription variableDescription, IVariableAddrInfo myaddrInfo)
        {
            // Reset first so that any of the throws below leaves the address info marked invalid
            // with address 0, never half-filled with stale values.
            myaddrInfo.Valid = false;
            myaddrInfo.AddressU32 = 0;

            // An inactive description (Active == 0) is rejected before any variable lookup is
            // attempted.
            if (variableDescription.Active == 0)
                throw new Exception ("variableDescription not active.");  

            // The key is the path with its platform prefix removed by HandleVariablePath; the full
            // VariablePath would not be used as the key here.
            IVDVariable variable = ((IVDVariables)variableDescription.Variables).Item(trcPath);
            if (variable == null)
                throw new Exception("Item not found.");
            

            // addressInfo
            IVDVariableAddressInfo addressInfo = variable.AddressInfo;
            if (addressInfo == null)
                throw new Exception("AddressInfo null.");
            long address = addressInfo.Address;
            long addressOffset = addressInfo.AddressOffset;

            // typeDef
            IVDTypedef vdTypedef = variable.Typedef;
            if (vdTypedef == null)
                throw new Exception("Typedef null.");
            torneTec.Common.DataTypes.BaseType baseTypeNew = variable.BaseType;

            if (VDAddressModeConstants.Implicit == vdTypedef.AddressMode)
            {
                // Implicit address mode: the address points straight at a value of the base type,
                // so no dereference is needed.
                myaddrInfo.setType(baseTypeNew);
                myaddrInfo.DereferenceDepthU16 = 0;
            }
            else
            {
                // vdTypedef.AddressMode == VDAddressModeConstants.Explicit
                myaddrInfo.setPtrTypeFromBaseType(baseTypeNew);
                // Explicit mode: the stored address holds a pointer, so the type is set to the
                // pointer form of the base type and one dereference step is recorded.
                myaddrInfo.DereferenceDepthU16 = 1;
            }

            // The long address and offset are narrowed to uint; in an unchecked context only the
            // low 32 bits remain. The other two offset levels are always zero here.
            myaddrInfo.AddressU32 = (uint)address;
            myaddrInfo.Offset0U32 = (uint)addressOffset;
            myaddrInfo.Offset1U32 = 0;
            myaddrInfo.Offset2U32 = 0;

            // Valid is set last, so it becomes true only after every field has been written.
            myaddrInfo.Valid = true;
        }

        /// <summary>
        /// Single-processor resolution. The description is the one stored on platformInfo by
        /// CreateSPMappings, and the board name is looked up using the platform prefix of the path.
        /// </summary>
        private void resolveSPVariable(object varConfigO)
        {
            IVDVariableDescription variableDescriptionSp = this.platformInfo.VariableDescription;
            
            DSCVariableConfig varConfig = (DSCVariableConfig)varConfigO;

            string platformName = "";
            string trcPath = "";

            // Splits the path into its platform prefix and its in-model path; the prefix picks the
            // board and the remainder is the lookup key.
            HandleVariablePath(varConfig.VariablePath, out platformName, out trcPath);

            varConfig.BoardName = this.BoardName(platformName);
            varConfig.SubVariablePath = trcPath;

            // The path written to SubVariablePath just above is the one used for the lookup, so
            // the stored config and the resolved address always agree.
            resolveVariableInternal(varConfig.SubVariablePath, variableDescriptionSp, varConfig.AddrInfo);
        }

        /// <summary>
        /// Takes everything before the first '/' as mainPart and cuts that at the first '(' to get
        /// the platform name. It then removes every occurrence of mainPart followed by "//".
        /// Example: "MP(Master)//Model/x" gives platformName "MP" and normalPath "Model/x".
        /// </summary>
        public static void HandleVariablePath(string path, out string platformName, out string normalPath)
        {
            // Splitting "ds1006//Root/Sig" on '/' yields "ds1006", "", "Root", "Sig"; only the
            // first element is kept.
            string mainPart = path.Split("/".ToCharArray())[0];
            // With no '(' in mainPart, the split returns the whole string, so platformName equals
            // mainPart.
            platformName = mainPart.Split("(".ToCharArray())[0];
            // If the path has no "//" right after its first segment, nothing is replaced and
            // normalPath equals the input path.
            normalPath = path.Replace(mainPart + "//", "");
        }

        /// <summary>
        /// Multi-processor resolution. The board name and the variable description both come from
        /// the sub-platform entry matching the path prefix, not from the top-level platform.
        /// </summary>
        private void resolveMPVariable(object varConfigO)
        {
            DSCVariableConfig varConfig = (DSCVariableConfig)varConfigO;

            string platformName = "";
            string subPlatformName = "";

            HandleVariablePath(varConfig.VariablePath, out platformName, out subPlatformName);

            // Uses the same lookup as the public BoardName method.
            varConfig.BoardName = this.platformInfo.GetBoardNameFor(platformName);
            varConfig.SubVariablePath = subPlatformName;
           
            // Each processor of a multi-processor system has its own description. Using the wrong
            // one would resolve the path against another processor's variables.
            IVDVariableDescription variableDescriptionMp = this.platformInfo.GetVariableDescriptionFor(platformName);

            resolveVariableInternal(varConfig.SubVariablePath, variableDescriptionMp, varConfig.AddrInfo);
        }

        /// <summary>
        /// Scalexio resolution. It differs from the multi-processor case only in that BoardName
        /// receives the application UUID of the sub-platform instead of a board name.
        /// </summary>
        private void resolveScalexioMCVariable(object varConfigO)
        {
            DSCVariableConfig varConfig = (DSCVariableConfig)varConfigO;

            string platformName = "";
            string subPlatformName ="";
         
            HandleVariablePath(varConfig.VariablePath, out platformName, out subPlatformName);

            // The UUID stands in for the board name in the target field read later by the
            // value-access layer.
            varConfig.BoardName = this.platformInfo.GetApplicationUUIDFor(platformName);
            varConfig.SubVariablePath = subPlatformName;

            IVDVariableDescription variableDescriptionMp = this.platformInfo.GetVariableDescriptionFor(platformName);

            resolveVariableInternal(varConfig.SubVariablePath, variableDescriptionMp, varConfig.AddrInfo);
        }
               

        /// <summary>
        /// Returns the first related file whose FileType equals fileExt, ignoring case, or null
        /// when none matches.
        /// </summary>
        private IVDRelatedFile GetRelatedFileByExtension(IVDVariableDescription variableDescription, string fileExt)
        {
            foreach (IVDRelatedFile file in (IVDRelatedFiles)variableDescription.RelatedFiles)
            {
                if (file.FileType.Equals(fileExt, StringComparison.InvariantCultureIgnoreCase))
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// Asks the active project's active experiment for the navigator item named after the
        /// variable description and returns that item's storage path. It depends on a project and
        /// an experiment being active.
        /// </summary>
        static private string GetStorageFilePath (IVDVariableDescription variableDescription)
        {
            // The project manager is obtained through the service lookup of GSMStateEventHandler
            // rather than from this instance, which lets the method be static.
            torneTec.ProjectExperimentInternalLib5.IDSProjectManager projectManager = torneTec.CmnDSValueAccess.GSMStateEventHandler.GetService<torneTec.ProjectExperimentInternalLib5.IDSProjectManager>();

            torneTec.ProjectExperimentInternalLib5.IDSProject project = projectManager.GetActiveProject();
            torneTec.ProjectExperimentInternalLib5.IDSExperiment experiment = project.GetActiveExperiment();


            torneTec.ProjectExperimentInternalLib5.IDSNavigatorItem4 experimentNav = (torneTec.ProjectExperimentInternalLib5.IDSNavigatorItem4) experiment;
            // The new item only serves as a search template passed to GetItems; its Type and
            // DisplayName select the item wanted.
            torneTec.ProjectExperimentInternalLib5.IDSNavigatorItem4 newItemNav = (torneTec.ProjectExperimentInternalLib5.IDSNavigatorItem4) projectManager.NewItem();
            
            // The numeric type and the GetItems arguments are passed exactly as the navigator API
            // expects; they are not explained here.
            newItemNav.Type = 7;
            newItemNav.DisplayName = variableDescription.Information.Name;

            // Only the first returned item is used. If several items share the display name, the
            // others are ignored.
            torneTec.ProjectExperimentInternalLib5.NavigatorItems items = experimentNav.GetItems (newItemNav, 6, 0);
            torneTec.ProjectExperimentInternalLib5.IDSNavigatorItem4 item4 = (torneTec.ProjectExperimentInternalLib5.IDSNavigatorItem4)items.Item(0);
            
            return item4.StoragePath;
        }

        /// <summary>
        /// Returns the path of the first related file whose type is "ApplicationImage", ignoring
        /// case, or null if there is none.
        /// </summary>
        static private string GetApplicationImageFilePathName(IVDVariableDescription variableDescription)
        {
            IVDRelatedFile relatedFile = null;
            foreach (IVDRelatedFile rFile in (IVDRelatedFiles)variableDescription.RelatedFiles)
            {
                if (rFile.FileType.Equals("ApplicationImage", StringComparison.InvariantCultureIgnoreCase))
                {
                    relatedFile = rFile;
                    break;
                }
            }

            // A null result, when passed through Path.GetFileName, stays null, so the caller's
            // concatenation then produces just the storage path plus a trailing backslash.
            if (relatedFile != null)
            {
                return relatedFile.FilePathName;
            }
            return null;
        }

        /// <summary>
        /// Reads the "ID" meta information as the application UUID. Null comes back only when the
        /// Information or its MetaInformations collection is missing.
        /// </summary>
        private string GetScalexioApplicationUUID(IVDVariableDescription variableDescription)
        {
            if (variableDescription.Information != null && variableDescription.Information.MetaInformations != null)
            {
                return (string)((IVDMetaInformation)((IVDMetaInformations)variableDescription.Information.MetaInformations).Item("ID")).Value;
            }
            return null;
        }

        /// <summary>
        /// Returns the path of the first related file whose type is "sdf", ignoring case.
        /// </summary>
        static private string GetSDFFilePathName(IVDVariableDescription variableDescription)
        {
            IVDRelatedFile relatedFile = null;
            foreach (IVDRelatedFile rFile in (IVDRelatedFiles)variableDescription.RelatedFiles)
            {
                if (rFile.FileType.Equals("sdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    relatedFile = rFile;
                    break;
                }
            }
            return relatedFile.FilePathName;
        }

        /// <summary>
        /// Same search as GetSDFFilePathName for the "trc" file. CreateSPMappings calls it twice,
        /// once for the file path and once for the processor name.
        /// </summary>
        static private string GetTRCFilePathName(IVDVariableDescription variableDescription)
        {
            IVDRelatedFile relatedFile = null;
            foreach (IVDRelatedFile rFile in (IVDRelatedFiles)variableDescription.RelatedFiles)
            {
                if (rFile.FileType.Equals("trc", StringComparison.InvariantCultureIgnoreCase))
                {
                    relatedFile = rFile;
                    break;
                }
            }
            return relatedFile.FilePathName;
        }

        /// <summary>
        /// Builds the single-processor mapping on the main thread; the parameter exists only to
        /// match the Send callback signature. Bus-monitoring platforms get only a log header. Every
        /// other type gets its board name, connection kind, file paths, processor name and sampling
        /// period stored in platformInfo.
        /// </summary>
        private void CreateSPMappings(object unused)
        {
            DSCPlatformInfo pi = this.platformInfo;
            // Always marks the platform as a single entry, whatever the monitoring branch does
            // afterwards.
            pi.IsGroup = false;

            // The three monitoring types skip everything below, including the variable description
            // and the file paths, which stay as PartialClear left them.
            if ((pi.PlatformType == PlatformInfoType.CanMonitoring) || (pi.PlatformType == PlatformInfoType.LinMonitoring) || (pi.PlatformType == PlatformInfoType.FlexRayMonitoring))
            {
                logInfo("=== BusDeviceMappings ================================================");
                logInfo(" PlatformName                     = <" + pi.PlatformName + ">");
            }
            else
            {
                // Assumes the platform object exposes a _Device through PoInternalInterfaces. The
                // same cast appears in isds2510.
                _Device deviceConfig = (_Device) pi.PlatformObject.PoInternalInterfaces;
                pi.VariableDescription = (IVDVariableDescription)deviceConfig.VariableDescription;

                IPlatformInformation pInfo = (IPlatformInformation)pi.PlatformObject;
                // A DS2510 is addressed by its IP address, which also serves as its board name and
                // always counts as a network connection.
                if (pi.PlatformType == PlatformInfoType.Ds2510)
                {
                    pi.IPAddress = (string)pInfo.GetPlatformInformation(PlatformInformation.IPAddress);
                    // Board name and IP address are the same string for DS2510, so board-name
                    // lookups return the address.
                    pi.BoardName = pi.IPAddress;
                    pi.NetConnection = true;
                    logInfo("=== DS2510 Mappings ================================================");
                    logInfo(" IPAddress                        = <" + pi.IPAddress + ">");
                }
                else
                {
                    logInfo("=== PHS Mappings ================================================");
                    pi.BoardName = (string)pInfo.GetPlatformInformation(PlatformInformation.BoardName);

                    // Other platforms report their connection type. Only Ethernet sets
                    // NetConnection. In that case the board name doubles as the IP address;
                    // otherwise IPAddress is not set here.
                    InterfaceConnectionType interfaceConnectionType = (InterfaceConnectionType)(pInfo.GetPlatformInformation(PlatformInformation.InterfaceConnectionType));
                    pi.NetConnection = (interfaceConnectionType == InterfaceConnectionType.Ethernet);

                    if (pi.NetConnection)
                    {
                        pi.IPAddress = pi.BoardName;
                        logInfo(" IPAddress                        = <" + pi.IPAddress + ">");
                    }
                }
                

                // All three file paths below are rooted in this experiment storage path, not in
                // the original location of the files.
                pi.ExpStorageFilePath = torneTec.CmnDSValueAccess.DSCPlatformObjectAccessHelper.GetStorageFilePath (pi.VariableDescription);

                // Only the file name of each related file is kept. Example: storage path
                // "C:\Exp\Store" and sdf file "D:\build\app.sdf" give "C:\Exp\Store\app.sdf".
                pi.ApplicationImageFilePath = pi.ExpStorageFilePath + "\\" + System.IO.Path.GetFileName(GetApplicationImageFilePathName(pi.VariableDescription));
                pi.SDFFilePath = pi.ExpStorageFilePath + "\\" + System.IO.Path.GetFileName(GetSDFFilePathName(pi.VariableDescription));
                pi.TRCFilePath = pi.ExpStorageFilePath + "\\" + System.IO.Path.GetFileName(GetTRCFilePathName(pi.VariableDescription));

                // The TRC file name without its extension becomes the processor name; for example,
                // "D:\build\model.trc" gives "model".
                pi.ProcessorName = System.IO.Path.GetFileNameWithoutExtension (GetTRCFilePathName(pi.VariableDescription));
                // -1 when the description has no raster information.
                pi.BaseTaskSamplingPeriod = GetBaseTaskSamplingPeriod(pi.VariableDescription);
                pi.ApplicationUUID = null;
                pi.ServiceID = 1;

                logInfo(" PlatformName                     = <" + pi.PlatformName          + ">");
                logInfo(" BoardName                        = <" + pi.BoardName             + ">");
                logInfo(" ProcessorName                    = <" + pi.ProcessorName         + ">");
                logInfo(" ServiceID                        = <" + pi.ServiceID             + ">");
                logInfo(" BaseTaskSamplingPeriod           = <" + pi.BaseTaskSamplingPeriod + ">");
            }
            logInfo("------------------------------------------------------------------------------");
            logInfo("");
        }

        /// <summary>
        /// Returns the experiment name of the platform object; nothing in this class calls it.
        /// </summary>
        private string getPlatformName (IPlatformObject platformObject)
        {
            return platformObject.PoExperimentName;
        }

        /// <summary>
        /// Returns the upper-cased ProcessorName of the first device info that has one, or null
        /// when none does.
        /// </summary>
        private string GetMPSubProcessorName(IVDVariableDescription variableDescription)
        {
            foreach (IVDDeviceInfo info in (IVDDeviceInfos)variableDescription.DeviceInfos)
            {
                if (info.ProcessorName != null)
                {
                    return info.ProcessorName.ToUpper();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the ServiceID of the same device info GetMPSubProcessorName selects, which is
        /// the first one with a non-null ProcessorName, or -1 if there is none.
        /// </summary>
        private int GetMPSubServiceID(IVDVariableDescription variableDescription)
        {
            foreach (IVDDeviceInfo info in (IVDDeviceInfos)variableDescription.DeviceInfos)
            {
                if (info.ProcessorName != null)
                {
                    return info.ServiceID;
                }
            }
            return -1;
        }

        /// <summary>
        /// Takes the sampling period of the raster stored at Item(0) as the base task period. An
        /// empty raster collection gives -1.
        /// </summary>
        private double GetBaseTaskSamplingPeriod(IVDVariableDescription variableDescription)
        {
            double basePeriod = -1;
            if (((IVDRasterInfos)variableDescription.RasterInfos).Count > 0)
            {
                basePeriod = ((IVDRasterInfo)((IVDRasterInfos)variableDescription.RasterInfos).Item(0)).SamplingPeriod;
            }
            return basePeriod;
        }

        /// <summary>
        /// Parses a decimal serial number string. Null gives 0 through Convert.ToInt32, and
        /// non-numeric text or a value outside the int range is caught and also gives 0. Example:
        /// "10234" gives 10234, "A12" gives 0.
        /// </summary>
        private int serialNumberConvert(string inputSerial)
        {
            int newSerial = 0;
            try
            {
                newSerial = Convert.ToInt32(inputSerial);
            }
            catch
            {
                newSerial = 0;
            }
            return newSerial;
        }

        /// <summary>
        /// Main-thread worker behind getProperty. It reads the current platform type, takes the
        /// interface matching that type and the requested property, and stores the value in a
        /// private field. Combinations it does not support throw "not supported." Every exception
        /// is logged with code 16 and rethrown, so the public getter's catch always runs as well.
        /// </summary>
        private void getPropertyInternal(object propertyEnumAsObject)
        {
            try
            {
                PlatformInfoType platformType;
                // The type is read from platformInfo, so this depends on the constructor or the
                // last ToolOnline rebuild, including the Scalexio-to-Ds2510 refinement.
                getPlatformType(out platformType);
                switch ((PlatformProperty)propertyEnumAsObject)
                {
                    // Only FlexRay monitoring exposes the serial as a string; the value is stored
                    // as read, without parsing.
                    case PlatformProperty.SerialNumberString:
                        if (platformType == PlatformInfoType.FlexRayMonitoring)
                        {
                            IPmFlexRayMonitoringPlatform platBase = (IPmFlexRayMonitoringPlatform)platformInfo.PlatformObject;
                            this.serialNumberString = platBase.InterfaceSelection.SelectedController.Controller.Interface.SerialNumber;
                        }
                        else throw new Exception("not supported.");
                        break;

                    // The integer serial is taken from a different source for each platform type:
                    // the CAN or LIN interface, the platform information as a string, or the
                    // platform information as an int.
                    case PlatformProperty.SerialNumber:
                        switch (platformType)
                        {
                            case PlatformInfoType.CanMonitoring:
                                {
                                    IPmCANMonitoringPlatform platBase = (IPmCANMonitoringPlatform)platformInfo.PlatformObject;

                                    // The interface name is upper-cased before the comparison, so
                                    // "Virtual" also counts. A virtual CAN interface reports
                                    // serial 0 without any parsing.
                                    if ("VIRTUAL" == platBase.InterfaceSelection.SelectedChannel.Channel.Interface.Name.ToUpper())
                                    {
                                        this.serialNumber = 0;
                                    }
                                    else
                                    {
                                        this.serialNumber = serialNumberConvert(platBase.InterfaceSelection.SelectedChannel.Channel.Interface.SerialNumber);
                                    }

                                    break;
                                }
                            case PlatformInfoType.LinMonitoring:
                                {
                                    IPmLINMonitoringPlatform platBase = (IPmLINMonitoringPlatform)platformInfo.PlatformObject;
                                    this.serialNumber = serialNumberConvert(platBase.InterfaceSelection.SelectedChannel.Channel.Interface.SerialNumber);

                                    break;
                                }
                            case PlatformInfoType.MABX:
                            case PlatformInfoType.Ds1005:
                            case PlatformInfoType.Ds1006:
                                {
                                    IPlatformInformation platBase = (IPlatformInformation)platformInfo.PlatformObject;
                                    string serialNumberString = (string)platBase.GetPlatformInformation(PlatformInformation.SerialNumber);
                                    this.serialNumber = serialNumberConvert(serialNumberString);
                                    break;
                                }
                            case PlatformInfoType.Scalexio:
                            case PlatformInfoType.Ds2510:
                                IPlatformInformation scBase = (IPlatformInformation)platformInfo.PlatformObject;
                                // For Scalexio and DS2510 the returned object is unboxed straight
                                // to int, so it has to hold a boxed int; any other type throws
                                // InvalidCastException.
                                this.serialNumber = (int)scBase.GetPlatformInformation(PlatformInformation.SerialNumber);
                                break;
                            default:
                                throw new Exception("not supported.");
                        }
                        break;

                    // Read the same way for every platform type; a null from the platform
                    // information ends up stored as null.
                    case PlatformProperty.IPAddress:
                        {
                            IPlatformInformation platBase = (IPlatformInformation)platformInfo.PlatformObject;
                            this.internetProtocolAddress = (string)platBase.GetPlatformInformation(PlatformInformation.IPAddress);
                            break;
                        }

                    // The platform may report either a plain bool or a ConnectionState enum. Only
                    // Connected counts as true. Any other object type leaves connected at its
                    // previous value.
                    case PlatformProperty.ConnectionState:
                        {
                            IPlatformInformation platBase = (IPlatformInformation)platformInfo.PlatformObject;
                            Object connectionState = platBase.GetPlatformInformation(PlatformInformation.ConnectionState);
                            if (connectionState is Boolean)
                            {
                                connected = (Boolean)connectionState;
                            }
                            else if (connectionState is ConnectionState)
                            {
                                connected = ((ConnectionState)connectionState == torneTec.PlatformManagement.Automation.ConnectionState.Connected);
                            }
                            break;
                        }

                    // Only bus-monitoring CAN and LIN platforms carry a baud rate. Other types
                    // throw, and the caller then keeps its preset -1.
                    case PlatformProperty.Baudrate:
                        switch (platformType)
                        {
                            case PlatformInfoType.CanMonitoring:
                                {
                                    IPmCANMonitoringPlatform platBase = (IPmCANMonitoringPlatform)platformInfo.PlatformObject;
                                    baudrate = platBase.CANSettings.BaudRate;
                                    break;
                                }

                            case PlatformInfoType.LinMonitoring:
                                {
                                    IPmLINMonitoringPlatform platBase = (IPmLINMonitoringPlatform)platformInfo.PlatformObject;
                                    baudrate = platBase.LINSettings.BaudRate;
                                    break;
                                }
                            default:
                                throw new Exception("not supported.");
                        }
                        break;

                    case PlatformProperty.BTR0:
                        switch (platformType)
                        {
                            case PlatformInfoType.CanMonitoring:
                                {
                                    IPmCANMonitoringPlatform platBase = (IPmCANMonitoringPlatform)platformInfo.PlatformObject;
                                    this.btr0 = platBase.CANSettings.BTR0;
                                    break;
                                }

                            default:
                                throw new Exception("not supported.");
                        }
                        break;

                    case PlatformProperty.BTR1:
                        switch (platformType)
                        {
                            case PlatformInfoType.CanMonitoring:
                                {
                                    IPmCANMonitoringPlatform platBase = (IPmCANMonitoringPlatform)platformInfo.PlatformObject;
                                    this.btr1 = platBase.CANSettings.BTR1;
                                    break;
                                }

                            default:
                                throw new Exception("not supported.");
                        }
                        break;

                    // Maps the LIN settings enum to a major/minor pair; for example, Protocol_2_1
                    // gives 2 and 1.
                    case PlatformProperty.LINProtocolVersion:
                        switch (platformType)
                        {
                            case PlatformInfoType.LinMonitoring:
                                {
                                    IPmLINMonitoringPlatform platBase = (IPmLINMonitoringPlatform)platformInfo.PlatformObject;
                                    switch (platBase.LINSettings.ProtocolVersion)
                                    {
                                        case LINProtocolVersion.Protocol_1_3:
                                            this.linProtocolMajorVersion = 1;
                                            this.linProtocolMinorVersion = 3;
                                            break;

                                        case LINProtocolVersion.Protocol_2_0:
                                            this.linProtocolMajorVersion = 2;
                                            this.linProtocolMinorVersion = 0;
                                            break;

                                        case LINProtocolVersion.Protocol_2_1:
                                            this.linProtocolMajorVersion = 2;
                                            this.linProtocolMinorVersion = 1;
                                            break;

                                        case LINProtocolVersion.Protocol_2_2:
                                            this.linProtocolMajorVersion = 2;
                                            this.linProtocolMinorVersion = 2;
                                            break;

                                        // An unknown protocol value still counts as a successful
                                        // read, but the caller receives -1/-1.
                                        default:
                                            this.linProtocolMajorVersion = -1;
                                            this.linProtocolMinorVersion = -1;
                                            break;
                                    }
                                    break;
                                }

                            default:
                                throw new Exception("not supported.");
                        }
                        break;

                    // Reset to -1 first so that a "not supported" throw never leaves an index from
                    // an earlier read in the field.
                    case PlatformProperty.ControllerIndex:
                        {
                            this.controllerIndex = -1;
                            switch (platformType)
                            {
                                case PlatformInfoType.CanMonitoring:
                                    {
                                        IPmCANMonitoringPlatform platBase = (IPmCANMonitoringPlatform)platformInfo.PlatformObject;
                                        // With automatic interface assignment no channel is fixed,
                                        // so index 0 is reported instead of reading the selected
                                        // channel.
                                        if (platBase.InterfaceSelection.AutomaticAssignment)
                                        {
                                            this.controllerIndex = 0;
                                        }
                                        else
                                        {
                                            this.controllerIndex = platBase.InterfaceSelection.SelectedChannel.Channel.ControllerIndex;
                                        }
                                        break;
                                    }
                                case PlatformInfoType.LinMonitoring:
                                    {
                                        IPmLINMonitoringPlatform platBase = (IPmLINMonitoringPlatform)platformInfo.PlatformObject;
                                        if (platBase.InterfaceSelection.AutomaticAssignment)
                                        {
                                            this.controllerIndex = 0;
                                        }
                                        else
                                        {
                                            this.controllerIndex = platBase.InterfaceSelection.SelectedChannel.Channel.ControllerIndex;
                                        }
                                        break;
                                    }
                                case PlatformInfoType.FlexRayMonitoring:
                                    {
                                        IPmFlexRayMonitoringPlatform platBase = (IPmFlexRayMonitoringPlatform)platformInfo.PlatformObject;
                                        if (platBase.InterfaceSelection.AutomaticAssignment)
                                        {
                                            this.controllerIndex = 0;
                                        }
                                        else
                                        {
                                            this.controllerIndex = platBase.InterfaceSelection.SelectedController.Controller.ControllerIndex;
                                        }
                                        break;
                                    }

                                default:
                                    throw new Exception("not supported.");
                            }
                            break;
                        }

                    // Reset to false first so that an unsupported type never leaves an earlier
                    // true in the field.
                    case PlatformProperty.IsVirtual:
                        {
                            this.isVirtual = false;
                            switch (platformType)
                            {
                                case PlatformInfoType.CanMonitoring:
                                    {
                                        IPmCANMonitoringPlatform platBase = (IPmCANMonitoringPlatform)platformInfo.PlatformObject;
                                        // Same case-insensitive "VIRTUAL" name test that the
                                        // serial-number branch uses for CAN.
                                        this.isVirtual = ("VIRTUAL" == (platBase.InterfaceSelection.SelectedChannel.Channel.Interface.Name.ToUpper()));
                                        break;
                                    }

                                case PlatformInfoType.LinMonitoring:
                                    {
                                        IPmLINMonitoringPlatform platBase = (IPmLINMonitoringPlatform)platformInfo.PlatformObject;
                                        this.isVirtual = ("VIRTUAL" == (platBase.InterfaceSelection.SelectedChannel.Channel.Interface.Name.ToUpper()));
                                        break;
                                    }
                                case PlatformInfoType.FlexRayMonitoring:
                                    {
                                        IPmFlexRayMonitoringPlatform platBase = (IPmFlexRayMonitoringPlatform)platformInfo.PlatformObject;
                                        this.isVirtual = ("VIRTUAL" == (platBase.InterfaceSelection.SelectedController.Controller.Interface.Name.ToUpper()));
                                        break;
                                    }
                                default:
                                    throw new Exception("not supported.");
                            }
                            break;
                        }
                    // Reset to empty before the vendor name is read from the selected channel's or
                    // controller's interface.
                    case PlatformProperty.VendorName:
                        {
                            this.vendorName = "";
                            switch (platformType)
                            {
                                case PlatformInfoType.CanMonitoring:
                                    {
                                        IPmCANMonitoringPlatform platBase = platformInfo.PlatformObject as IPmCANMonitoringPlatform;
                                        this.vendorName = platBase.InterfaceSelection.SelectedChannel.Channel.Interface.Vendor.Name;
                                        break;
                                    }

                                case PlatformInfoType.LinMonitoring:
                                    {
                                        IPmLINMonitoringPlatform platBase = platformInfo.PlatformObject as IPmLINMonitoringPlatform;
                                        this.vendorName = platBase.InterfaceSelection.SelectedChannel.Channel.Interface.Vendor.Name;
                                        break;
                                    }
                                case PlatformInfoType.FlexRayMonitoring:
                                    {
                                        IPmFlexRayMonitoringPlatform platBase = platformInfo.PlatformObject as IPmFlexRayMonitoringPlatform;
                                        this.vendorName = platBase.InterfaceSelection.SelectedController.Controller.Interface.Vendor.Name;
                                        break;
                                    }
                                default:
                                    throw new Exception("not supported.");
                            }
                            break;
                        }
                    // Returns the raw interface name, before any upper-casing, for the three
                    // bus-monitoring types.
                    case PlatformProperty.InterfaceName:
                        {
                            this.interfaceName = "";
                            switch (platformType)
                            {
                                case PlatformInfoType.CanMonitoring:
                                    {
                                        IPmCANMonitoringPlatform platBase = (IPmCANMonitoringPlatform)platformInfo.PlatformObject;
                                        this.interfaceName = platBase.InterfaceSelection.SelectedChannel.Channel.Interface.Name;
                                        break;
                                    }

                                case PlatformInfoType.LinMonitoring:
                                    {
                                        IPmLINMonitoringPlatform platBase = (IPmLINMonitoringPlatform)platformInfo.PlatformObject;
                                        this.interfaceName = platBase.InterfaceSelection.SelectedChannel.Channel.Interface.Name;
                                        break;
                                    }
                                case PlatformInfoType.FlexRayMonitoring:
                                    {
                                        IPmFlexRayMonitoringPlatform platBase = (IPmFlexRayMonitoringPlatform)platformInfo.PlatformObject;
                                        this.interfaceName = platBase.InterfaceSelection.SelectedController.Controller.Interface.Name;
                                        break;
                                    }
                                default:
                                    throw new Exception("not supported.");
                            }
                            break;
                        }
                    // Reached only for PlatformProperty values with no case above. The message
                    // includes the boxed value.
                    default:
                        throw new Exception("getProperty Unknown parameter: " + propertyEnumAsObject);
                }

            }
            catch (Exception exception)
            {
                // Logs and rethrows, so each failure is logged twice: once here with code 16 and
                // once by the public getter with its own code.
                logError("GetPropertyInternal Exception: " + exception.Message, 16);
                throw;
            }
        }
    }
}
