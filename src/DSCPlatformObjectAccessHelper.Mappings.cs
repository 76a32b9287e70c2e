/*
 * Fills this helper's shared platformInfo for two kinds of platform: a multiprocessor platform,
 * whose members are its child platforms, and a SCALEXIO platform, whose applications are its
 * children or, without children, the platform itself. Each method reads the board name, connection
 * type or IP address through IPlatformInformation. It then creates one DSCPlatformInfo per child
 * platform, attaches it with AddChild and logs it. MapApplication is the shared step that loads a
 * platform's variable description and derives its files and sampling period, so it must run before
 * anything that reads VariableDescription.
 */
using torneTec.Common.BasicVarDesc;

using torneTec.Common.InterfaceDefinitions.ComponentManagementLib;
using torneTec.InterfaceDefinitions.PlatformManagement;
using torneTec.PlatformManagement.Automation;

namespace torneTec.CmnDSValueAccess
{
    internal partial class DSCPlatformObjectAccessHelper
    {
        private void CreateMPMappings(object unused)
        {
            DSCPlatformInfo pi = this.platformInfo;
            // A multiprocessor platform is always a group, while for SCALEXIO IsGroup depends on
            // whether child platforms exist.
            pi.IsGroup = true;

            IPlatformInformation pInfo = (IPlatformInformation)pi.PlatformObject;
            pi.BoardName = (string)pInfo.GetPlatformInformation(PlatformInformation.BoardName);
            InterfaceConnectionType interfaceConnectionType = (InterfaceConnectionType)(pInfo.GetPlatformInformation(PlatformInformation.InterfaceConnectionType));
            // NetConnection is true only for an Ethernet connection, and every member below copies
            // the parent's value.
            pi.NetConnection = (interfaceConnectionType == InterfaceConnectionType.Ethernet);

            logInfo("=== MP Mappings ================================================");
            logInfo(" PlatformName                     = <" + pi.PlatformName + ">");
            logInfo(" BoardName                        = <" + pi.BoardName + ">");

            foreach (IPlatformObject member in pi.PlatformObject.PoChildPlatforms)
            {
                // The member's type comes from EnumConvert of the member itself, whereas SCALEXIO
                // children take the parent's PlatformType.
                DSCPlatformInfo child = new DSCPlatformInfo(getPlatformName(member), member, EnumConvert(member));
                MapApplication(child);
                child.BoardName = (string)((IPlatformInformation)member).GetPlatformInformation(PlatformInformation.BoardName);
                child.NetConnection = pi.NetConnection;
                // ProcessorName and ServiceID are read from the variable description that
                // MapApplication has just assigned, so these lines must stay after it.
                child.ProcessorName = GetMPSubProcessorName(child.VariableDescription);
                child.ServiceID = GetMPSubServiceID(child.VariableDescription);
                pi.AddChild(child);

                logInfo(" Member <" + child.PlatformName + "> Board=<" + child.BoardName + "> Processor=<" + child.ProcessorName + "> ServiceID=<" + child.ServiceID + ">");
            }
            logInfo("------------------------------------------------------------------------------");
        }

        private void CreateScalexioMappings(object unused)
        {
            DSCPlatformInfo pi = this.platformInfo;
            IPlatformInformation pInfo = (IPlatformInformation)pi.PlatformObject;
            pi.IPAddress = (string)pInfo.GetPlatformInformation(PlatformInformation.IPAddress);
            // The IP address stands in for the board name, and each child gets the same address
            // and board name.
            pi.BoardName = pi.IPAddress;
            pi.NetConnection = true;
            pi.IsGroup = pi.PlatformObject.PoChildPlatforms.Count > 0;

            logInfo("=== Scalexio Mappings ================================================");
            logInfo(" PlatformName                     = <" + pi.PlatformName + ">");
            logInfo(" IPAddress                        = <" + pi.IPAddress + ">");

            // A platform without children carries its own application, so only then is the parent
            // itself mapped and given an application UUID.
            if (!pi.IsGroup)
            {
                MapApplication(pi);
                pi.ApplicationUUID = GetScalexioApplicationUUID(pi.VariableDescription);
                logInfo(" ApplicationUUID                  = <" + pi.ApplicationUUID + ">");
            }

            foreach (IPlatformObject member in pi.PlatformObject.PoChildPlatforms)
            {
                DSCPlatformInfo child = new DSCPlatformInfo(getPlatformName(member), member, pi.PlatformType);
                MapApplication(child);
                child.IPAddress = pi.IPAddress;
                child.BoardName = pi.IPAddress;
                child.NetConnection = true;
                child.ApplicationUUID = GetScalexioApplicationUUID(child.VariableDescription);
                pi.AddChild(child);

                logInfo(" Application <" + child.PlatformName + "> UUID=<" + child.ApplicationUUID + ">");
            }
            logInfo("------------------------------------------------------------------------------");
        }

        private void MapApplication(DSCPlatformInfo info)
        {
            _Device deviceConfig = (_Device)info.PlatformObject.PoInternalInterfaces;
            info.VariableDescription = (IVDVariableDescription)deviceConfig.VariableDescription;

            // The storage folder is set first because GetStorageFilePathOf prepends it to each
            // file name below.
            info.ExpStorageFilePath = GetStorageFilePath(info.VariableDescription);
            info.ApplicationImageFilePath = GetStorageFilePathOf(info, "ApplicationImage");
            info.SDFFilePath = GetStorageFilePathOf(info, "sdf");
            info.TRCFilePath = GetStorageFilePathOf(info, "trc");
            info.BaseTaskSamplingPeriod = GetBaseTaskSamplingPeriod(info.VariableDescription);
        }

        private string GetStorageFilePathOf(DSCPlatformInfo info, string fileExt)
        {
            IVDRelatedFile relatedFile = GetRelatedFileByExtension(info.VariableDescription, fileExt);
            // With no related file for the extension the result is null, so any of the three file
            // paths may be null.
            if (relatedFile == null)
            {
                return null;
            }
            // Only the file name of the related file is kept and placed in the storage folder:
            // storage folder store and related file build\model.sdf give store\model.sdf.
            return info.ExpStorageFilePath + "\\" + System.IO.Path.GetFileName(relatedFile.FilePathName);
        }
    }
}
