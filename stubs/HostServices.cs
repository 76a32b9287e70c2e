// Stand-in for the services of the host tool that loads the value access service: data types, value access
// interfaces, message handler, service provider, global state manager (GSM), project manager and reference clock.
// Plain replacements that let the library run outside the host tool; not the host's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace torneTec.Common.DataTypes
{
    public enum BaseType
    {
        Unknown = 0,
        Bool,
        Int8,
        UInt8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Float32,
        Float64
    }
}

namespace torneTec.Common.ValueAccess
{
    public interface IValueChangedReceiver
    {
        void ValueChanged(object value);
    }

    public interface IScalarValueAccess
    {
        void AddVariableWatcher(IValueChangedReceiver receiver, string variablePath, string platformName);

        void RemoveVariableWatcher(IValueChangedReceiver client);

        object ReadValue(string variablePath, string platformName);

        void WriteValue(string variablePath, string platformName, object value);
    }
}

namespace torneTec.Common.MessageHandler
{
    public enum Severity
    {
        Information,
        Warning,
        Error
    }

    public enum DialogFormat
    {
        ERR_TITLE_0_RESULTINFOTOP_1_BOTTOM_2_CONTINUEBUTTON_1OKBUTTON_HELPBUTTON_WARNINGSYMBOL
    }

    public class BaseMessage
    {
        private readonly List<string> parameters = new List<string>();

        public BaseMessage(Severity severity)
        {
            Severity = severity;
        }

        public Severity Severity { get; private set; }
        public string ModuleName { get; set; }
        public int MainModuleNumber { get; set; }
        public int SubModuleNumber { get; set; }
        public int MessageCode { get; set; }
        public DialogFormat DialogFormat { get; set; }

        public string[] Parameters
        {
            get { return parameters.ToArray(); }
        }

        public void AddParameter(string parameter)
        {
            parameters.Add(parameter);
        }
    }
}

namespace torneTec.Common.MessageHandler.DotNetAdapter
{
    public interface IMessageHandler
    {
        void InitializeMessageHandler(int mainModuleNumber, int subModuleNumber, string moduleName);

        void SubmitAndForgetChildMessage(int messageCode, Severity severity, DialogFormat dialogFormat, string[] parameters, object parent);
    }

    /// <summary>Shows each submitted message, with its parameters, on standard error.</summary>
    public class MessageHandlerBase : IMessageHandler
    {
        private string module = "";

        public void InitializeMessageHandler(int mainModuleNumber, int subModuleNumber, string moduleName)
        {
            module = moduleName + " " + mainModuleNumber + "/" + subModuleNumber;
        }

        public void SubmitAndForgetChildMessage(int messageCode, Severity severity, DialogFormat dialogFormat, string[] parameters, object parent)
        {
            Console.Error.WriteLine(severity + " " + module + " #" + messageCode + ": " + string.Join(" | ", parameters));
        }
    }
}

namespace torneTec.Common.ServiceProviderInterfaces
{
    public interface ISpService
    {
        object Service { get; }
    }

    public interface ISpServices
    {
        int Count { get; }

        ISpService Item(int index);
    }

    public interface ISpServiceProvider
    {
        ISpServices Services { get; }

        void RegisterService(object service, Guid guid);
    }
}

namespace torneTec.Common.ServiceProvider
{
    using torneTec.Common.ServiceProviderInterfaces;

    public interface ServiceProvider : ISpServiceProvider
    {
    }

    /// <summary>The host's service provider: every instance sees the one list of services of the process.</summary>
    public class ServiceProviderClass : ServiceProvider, ISpServices
    {
        private class SpService : ISpService
        {
            public object Service { get; set; }
        }

        private static readonly List<ISpService> services = new List<ISpService>();

        public ISpServices Services
        {
            get { return this; }
        }

        public int Count
        {
            get { lock (services) { return services.Count; } }
        }

        public ISpService Item(int index)
        {
            lock (services) { return services[index]; }
        }

        public void RegisterService(object service, Guid guid)
        {
            lock (services) { services.Add(new SpService { Service = service }); }
        }
    }
}

namespace torneTec.GlobalStateManagerInternalLib5
{
    public interface IGlobalStateDataSink
    {
        void OnPreStateChange(int stateID, int newValue, int oldValue, object param1, object param2, object param3);

        void OnStateChange(int stateID, int newValue, int oldValue, object param1, object param2, object param3);

        void OnPostStateChange(int stateID, int newValue, int oldValue, object param1, object param2, object param3);
    }

    public interface IGlobalStateCCPoint
    {
        void AdviseForState(ref Guid riid, object sink, int stateID, int priority, out int cookie);

        void UnadviseState(int cookie);
    }

    /// <summary>
    /// The host's global state manager: state 1 is online, state 2 is measurement. A change calls every advised
    /// sink before, at and after the change.
    /// </summary>
    public class GlobalStateManager : IGlobalStateCCPoint
    {
        private readonly Dictionary<int, IGlobalStateDataSink> sinks = new Dictionary<int, IGlobalStateDataSink>();
        private readonly Dictionary<int, int> states = new Dictionary<int, int>();
        private int nextCookie = 1;

        public void AdviseForState(ref Guid riid, object sink, int stateID, int priority, out int cookie)
        {
            cookie = nextCookie++;
            sinks.Add(cookie, (IGlobalStateDataSink)sink);
        }

        public void UnadviseState(int cookie)
        {
            sinks.Remove(cookie);
        }

        public int GetState(int stateID)
        {
            int value;
            states.TryGetValue(stateID, out value);
            return value;
        }

        public void SetState(int stateID, int newValue)
        {
            int oldValue = GetState(stateID);
            List<IGlobalStateDataSink> advised = new List<IGlobalStateDataSink>(sinks.Values);
            advised.ForEach(s => s.OnPreStateChange(stateID, newValue, oldValue, null, null, null));
            states[stateID] = newValue;
            advised.ForEach(s => s.OnStateChange(stateID, newValue, oldValue, null, null, null));
            advised.ForEach(s => s.OnPostStateChange(stateID, newValue, oldValue, null, null, null));
        }
    }
}

namespace torneTec.ProjectExperimentInternalLib5
{
    public interface IDSNavigatorItem4
    {
        int Type { get; set; }

        string DisplayName { get; set; }

        string StoragePath { get; }

        NavigatorItems GetItems(IDSNavigatorItem4 pattern, int searchType, int flags);
    }

    public class NavigatorItems
    {
        private readonly List<IDSNavigatorItem4> items = new List<IDSNavigatorItem4>();

        public NavigatorItems(IEnumerable<IDSNavigatorItem4> items)
        {
            this.items.AddRange(items);
        }

        public object Item(int index)
        {
            return items[index];
        }
    }

    public interface IDSExperiment
    {
    }

    public interface IDSProject
    {
        IDSExperiment GetActiveExperiment();
    }

    public interface IDSProjectManager
    {
        IDSProject GetActiveProject();

        object NewItem();
    }

    /// <summary>A navigator item; the items below an experiment are stored in folders of the experiment's folder.</summary>
    public class NavigatorItem : IDSNavigatorItem4, IDSExperiment
    {
        public NavigatorItem(string storagePath)
        {
            StoragePath = storagePath;
        }

        public int Type { get; set; }

        public string DisplayName { get; set; }

        public string StoragePath { get; private set; }

        public NavigatorItems GetItems(IDSNavigatorItem4 pattern, int searchType, int flags)
        {
            NavigatorItem item = new NavigatorItem(Path.Combine(StoragePath, pattern.DisplayName ?? ""));
            item.Type = pattern.Type;
            item.DisplayName = pattern.DisplayName;
            return new NavigatorItems(new IDSNavigatorItem4[] { item });
        }
    }

    /// <summary>The host's project manager with one active project and experiment, stored in a folder.</summary>
    public class ProjectManager : IDSProjectManager, IDSProject
    {
        private readonly NavigatorItem experiment;

        public ProjectManager(string experimentFolder)
        {
            experiment = new NavigatorItem(experimentFolder);
        }

        public IDSProject GetActiveProject()
        {
            return this;
        }

        public IDSExperiment GetActiveExperiment()
        {
            return experiment;
        }

        public object NewItem()
        {
            return new NavigatorItem(null);
        }
    }
}

namespace torneTec.Common.InterfaceDefinitions.DeviceInterfacesLib
{
    public interface IReferenceClock
    {
        void GetConversionParameters(out double slope, out double intercept);

        long PCStartTime { get; }

        long TargetStartTime { get; }

        long TargetFrequency { get; }

        long PCFrequency { get; }
    }

    /// <summary>
    /// The host's reference clock of a target: both clocks are read together at its creation and both count
    /// 100 ns ticks, so target time = slope * PC time + intercept with slope 1.
    /// </summary>
    public class ReferenceClock : IReferenceClock
    {
        public ReferenceClock(torneTec.CmnDSValueAccessCore.VirtualNode target)
        {
            TargetStartTime = target.NowTicks;
            PCStartTime = new torneTec.CmnDSValueAccessCore.CPrecisionTimer().NowHighResTicks();
            TargetFrequency = 10000000;
            PCFrequency = 10000000;
        }

        public long PCStartTime { get; private set; }

        public long TargetStartTime { get; private set; }

        public long TargetFrequency { get; private set; }

        public long PCFrequency { get; private set; }

        public void GetConversionParameters(out double slope, out double intercept)
        {
            slope = 1.0;
            intercept = TargetStartTime - PCStartTime;
        }
    }
}

namespace torneTec.Common.InterfaceDefinitions.ComponentManagementLib
{
    public interface _Device
    {
        object VariableDescription { get; }
    }
}
