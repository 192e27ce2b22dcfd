// Stand-in for the device driver access library (an outside component driving a device
// description): the interface and types the framework uses, and SimulatedDeviceDriver, a small
// driver that offers the two host objects for dataset initialisation.
using System.Collections;
using System.Threading;

namespace DeviceDriverAccess
{
    public delegate void ObserveCallback(int attributeId, Types.eOnOfflineIdx onOfflineIdx, object value);

    public class Types
    {
        public enum eOnOfflineIdx
        {
            Local,
            Device
        }

        public enum tAttributeFlags
        {
            None
        }

        public enum tParamFlags
        {
            None
        }
    }

    public class HostTLOs
    {
        public enum eRequestDatasetInitialization
        {
            None,
            InitializeCurrentDataset,
            AbortCurrentDatasetInitialization,
            InitializeSettingsDataset,
            AbortSettingsDatasetInitialization
        }

        [System.Flags]
        public enum eDatasetInitializationState
        {
            None = 0,
            CurrentDatasetInitialized = 1,
            SettingsDatasetInitialized = 2
        }
    }

    public interface IDeviceType
    {
    }

    public interface IDeviceDriver
    {
        short GetTLOId(string tloName);
        int GetTLOAttributeId(short tloId, int attributeIndex);
        void StartObserve(int attributeId, Types.eOnOfflineIdx onOfflineIdx, ObserveCallback callback, out Types.tAttributeFlags attributeFlags, out Types.tParamFlags paramFlags);
        void StopObserve(int attributeId, Types.eOnOfflineIdx onOfflineIdx, ObserveCallback callback);
        void ValueMenuItemSetValue(int attributeId, Types.eOnOfflineIdx onOfflineIdx, object value, object arg4);
    }

    /// <summary>
    /// A driver with (or without) the request and state host objects: a request written to the
    /// request object initialises or aborts a dataset on a worker thread, then the state object
    /// changes and its observers are told.
    /// </summary>
    public class SimulatedDeviceDriver : IDeviceDriver
    {
        public const string RequestTLO = "__DDC_ADDONS.0.__DDC__REQUEST_DATASET_INITIALIZATION";
        public const string StateTLO = "__DDC_ADDONS.0.__DDC__DATASET_INITIALIZATION_STATE";

        private readonly bool _HasHostObjects;
        private readonly ArrayList _Observers = new ArrayList();
        private HostTLOs.eDatasetInitializationState _State = HostTLOs.eDatasetInitializationState.None;

        public SimulatedDeviceDriver(bool hasHostObjects)
        {
            _HasHostObjects = hasHostObjects;
        }

        public HostTLOs.eDatasetInitializationState State
        {
            get { return _State; }
        }

        public short GetTLOId(string tloName)
        {
            if (!_HasHostObjects) return 0;
            if (tloName == RequestTLO) return 1;
            if (tloName == StateTLO) return 2;
            return 0;
        }

        public int GetTLOAttributeId(short tloId, int attributeIndex)
        {
            return tloId * 100 + attributeIndex;
        }

        public void StartObserve(int attributeId, Types.eOnOfflineIdx onOfflineIdx, ObserveCallback callback, out Types.tAttributeFlags attributeFlags, out Types.tParamFlags paramFlags)
        {
            lock (_Observers) _Observers.Add(callback);
            attributeFlags = Types.tAttributeFlags.None;
            paramFlags = Types.tParamFlags.None;
        }

        public void StopObserve(int attributeId, Types.eOnOfflineIdx onOfflineIdx, ObserveCallback callback)
        {
            lock (_Observers) _Observers.Remove(callback);
        }

        public void ValueMenuItemSetValue(int attributeId, Types.eOnOfflineIdx onOfflineIdx, object value, object arg4)
        {
            HostTLOs.eRequestDatasetInitialization request = (HostTLOs.eRequestDatasetInitialization)value;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(50);
                switch (request)
                {
                    case HostTLOs.eRequestDatasetInitialization.InitializeCurrentDataset:
                        _State |= HostTLOs.eDatasetInitializationState.CurrentDatasetInitialized; break;
                    case HostTLOs.eRequestDatasetInitialization.AbortCurrentDatasetInitialization:
                        _State &= ~HostTLOs.eDatasetInitializationState.CurrentDatasetInitialized; break;
                    case HostTLOs.eRequestDatasetInitialization.InitializeSettingsDataset:
                        _State |= HostTLOs.eDatasetInitializationState.SettingsDatasetInitialized; break;
                    case HostTLOs.eRequestDatasetInitialization.AbortSettingsDatasetInitialization:
                        _State &= ~HostTLOs.eDatasetInitializationState.SettingsDatasetInitialized; break;
                }
                ArrayList observers;
                lock (_Observers) observers = new ArrayList(_Observers);
                foreach (ObserveCallback observer in observers)
                {
                    observer(GetTLOAttributeId(2, 7), Types.eOnOfflineIdx.Local, _State);
                }
            });
        }
    }
}
