// Stand-in for the host tool's variable description of a loaded real-time application (BasicVarDesc) and for the
// device that holds it: variables with their address info, typedef and base type, related files, device infos,
// raster infos and meta information. Filled by whoever plays the host (example, tests); not the host's code.
using System.Collections;
using System.Collections.Generic;
using torneTec.Common.BasicVarDesc;
using torneTec.Common.DataTypes;

namespace torneTec.Common.BasicVarDesc
{
    public enum VDAddressModeConstants
    {
        Implicit = 0,
        Explicit = 1
    }

    public interface IVDVariableAddressInfo
    {
        long Address { get; }
        long AddressOffset { get; }
    }

    public interface IVDTypedef
    {
        VDAddressModeConstants AddressMode { get; }
    }

    public interface IVDVariable
    {
        IVDVariableAddressInfo AddressInfo { get; }
        IVDTypedef Typedef { get; }
        BaseType BaseType { get; }
    }

    public interface IVDVariables
    {
        IVDVariable Item(string path);
    }

    public interface IVDDeviceInfo
    {
        string TypeName { get; }
        string ProcessorName { get; }
        int ServiceID { get; }
    }

    public interface IVDDeviceInfos : IEnumerable
    {
    }

    public interface IVDRelatedFile
    {
        string FileType { get; }
        string FilePathName { get; }
    }

    public interface IVDRelatedFiles : IEnumerable
    {
    }

    public interface IVDRasterInfo
    {
        double SamplingPeriod { get; }
    }

    public interface IVDRasterInfos
    {
        int Count { get; }
        object Item(int index);
    }

    public interface IVDMetaInformation
    {
        object Value { get; }
    }

    public interface IVDMetaInformations
    {
        object Item(string name);
    }

    public interface IVDInformation
    {
        string Name { get; }
        object MetaInformations { get; }
    }

    public interface IVDVariableDescription
    {
        int Active { get; }
        object Variables { get; }
        object DeviceInfos { get; }
        object RelatedFiles { get; }
        object RasterInfos { get; }
        IVDInformation Information { get; }
    }

    public class VDVariable : IVDVariable, IVDVariableAddressInfo, IVDTypedef
    {
        public IVDVariableAddressInfo AddressInfo { get { return this; } }
        public IVDTypedef Typedef { get { return this; } }
        public BaseType BaseType { get; set; }
        public long Address { get; set; }
        public long AddressOffset { get; set; }
        public VDAddressModeConstants AddressMode { get; set; }
    }

    public class VDDeviceInfo : IVDDeviceInfo
    {
        public string TypeName { get; set; }
        public string ProcessorName { get; set; }
        public int ServiceID { get; set; }
    }

    public class VDRelatedFile : IVDRelatedFile
    {
        public string FileType { get; set; }
        public string FilePathName { get; set; }
    }

    public class VDRasterInfo : IVDRasterInfo
    {
        public double SamplingPeriod { get; set; }
    }

    public class VDMetaInformation : IVDMetaInformation
    {
        public object Value { get; set; }
    }

    public class VDList<T> : List<T>, IVDDeviceInfos, IVDRelatedFiles, IVDRasterInfos
    {
        public object Item(int index)
        {
            return this[index];
        }
    }

    /// <summary>The variable description of one loaded application; variables are found by their path.</summary>
    public class VariableDescription : IVDVariableDescription, IVDVariables, IVDInformation, IVDMetaInformations
    {
        private readonly Dictionary<string, VDVariable> variables = new Dictionary<string, VDVariable>();
        private readonly Dictionary<string, VDMetaInformation> metaInformations = new Dictionary<string, VDMetaInformation>();

        public VariableDescription(string name)
        {
            Name = name;
            Active = 1;
            DeviceInfoList = new VDList<IVDDeviceInfo>();
            RelatedFileList = new VDList<IVDRelatedFile>();
            RasterInfoList = new VDList<IVDRasterInfo>();
        }

        public int Active { get; set; }
        public string Name { get; set; }
        public VDList<IVDDeviceInfo> DeviceInfoList { get; private set; }
        public VDList<IVDRelatedFile> RelatedFileList { get; private set; }
        public VDList<IVDRasterInfo> RasterInfoList { get; private set; }

        public object Variables { get { return this; } }
        public object DeviceInfos { get { return DeviceInfoList; } }
        public object RelatedFiles { get { return RelatedFileList; } }
        public object RasterInfos { get { return RasterInfoList; } }
        public IVDInformation Information { get { return this; } }
        public object MetaInformations { get { return this; } }

        public IVDVariable Item(string path)
        {
            VDVariable variable;
            variables.TryGetValue(path, out variable);
            return variable;
        }

        object IVDMetaInformations.Item(string name)
        {
            VDMetaInformation info;
            metaInformations.TryGetValue(name, out info);
            return info;
        }

        public VariableDescription AddVariable(string path, BaseType baseType, long address, long addressOffset = 0, VDAddressModeConstants addressMode = VDAddressModeConstants.Implicit)
        {
            variables[path] = new VDVariable { BaseType = baseType, Address = address, AddressOffset = addressOffset, AddressMode = addressMode };
            return this;
        }

        public VariableDescription AddRelatedFile(string fileType, string filePathName)
        {
            RelatedFileList.Add(new VDRelatedFile { FileType = fileType, FilePathName = filePathName });
            return this;
        }

        public VariableDescription AddDeviceInfo(string typeName, string processorName, int serviceID)
        {
            DeviceInfoList.Add(new VDDeviceInfo { TypeName = typeName, ProcessorName = processorName, ServiceID = serviceID });
            return this;
        }

        public VariableDescription AddRasterInfo(double samplingPeriod)
        {
            RasterInfoList.Add(new VDRasterInfo { SamplingPeriod = samplingPeriod });
            return this;
        }

        public VariableDescription SetMetaInformation(string name, object value)
        {
            metaInformations[name] = new VDMetaInformation { Value = value };
            return this;
        }
    }
}

namespace torneTec.Common.InterfaceDefinitions.ComponentManagementLib
{
    /// <summary>The device of a platform, holding the variable description of its loaded application.</summary>
    public class Device : _Device
    {
        public Device(IVDVariableDescription variableDescription)
        {
            VariableDescription = variableDescription;
        }

        public object VariableDescription { get; private set; }
    }
}
