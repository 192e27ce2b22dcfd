/*
 * Asks a device driver to initialize a dataset. It writes a request value to one host object and,
 * when the caller needs the answer, observes a second state object and blocks until the shared
 * wait handle in the request info is signalled or ten minutes pass.
 * CalculateInitializationRequestValue picks the request value and updates the awaited state flags
 * in the same request info object, so both methods share that object's state. The outcome is one
 * of three DatasetRequestResult values, with Unknown covering every case where no answer arrived.
 */
using ZenbeFen.BaseDefinitions;
using DeviceDriverAccess;
using ZenbeFen.Tracer;

namespace CyleNor.Helper
{
    /// <summary>
    /// This class provides communication to device drivers
    /// in a standardized manner.
    /// </summary>
    public sealed partial class DeviceDriverHelper
    {
        private CWTracer Tracer;
        /// <summary>
        /// Given in milliseconds, as WaitOne takes it: 600000 ms is 600 seconds, or ten minutes.
        /// </summary>
        private const int c_DeviceDriverInitializationTimeout = 600000;

        private IDeviceDriver _deviceDriver;
        /// <summary>
        /// Read only after the wait handle is signalled; RequestDataset returns whatever it holds
        /// at that moment as the outcome of a required request.
        /// </summary>
        private DatasetRequestResult _result;
        public enum DatasetRequestResult
        {
            Available = 0,
            NotAvailable = 1,
            Unknown = 2
        }
        /// <summary>
        /// Shared with CalculateInitializationRequestValue and the waiting logic. It names the
        /// dataset, carries the wait handle and collects the awaited state flags.
        /// </summary>
        private DeviceDriverDatasetRequestInfo _DatasetRequestInfo;

        public DeviceDriverHelper(CWTracer tracer, IDeviceDriver pDeviceDriver, DeviceDriverDatasetRequestInfo datasetRequest )
        {
            this.Tracer = tracer;
            _deviceDriver = pDeviceDriver;
            _DatasetRequestInfo = datasetRequest;
        }

        /// <summary>
        /// Sends a dataset initialization request to the device driver.
        /// If required was set to true, the method waits for completion of the request.
        /// </summary>
        /// <param name="isRequired">
        /// If true, device driver must wait for completion of all required 
        /// datasets before sending the OnlineLoopStarted message.</param>
        /// <returns></returns>
        public DatasetRequestResult RequestDataset(bool isRequired)
        {
            short reqInit = _deviceDriver.GetTLOId("__DDC_ADDONS.0.__DDC__REQUEST_DATASET_INITIALIZATION");
            short initState = _deviceDriver.GetTLOId("__DDC_ADDONS.0.__DDC__DATASET_INITIALIZATION_STATE");
            DatasetRequestResult result = DatasetRequestResult.Unknown;

            // A zero id is treated as "object not found". Both objects must exist, or nothing is
            // sent and the result is Unknown.
            if (reqInit != 0 && initState != 0)
            {
                Tracer.Trace(TRACE_MODULE.TM_COMM, TRACE_LEVEL.INFO, string.Format("Requesting device driver to init {0} dataset.", _DatasetRequestInfo.Dataset.ToString()));

                // Clears any earlier signal, so the wait below blocks until this request is
                // answered.
                _DatasetRequestInfo.WaitForDeviceDriverInitialization.Reset();

                int attId = _deviceDriver.GetTLOAttributeId(reqInit, 7);
                int attInitState = _deviceDriver.GetTLOAttributeId(initState, 7);
                HostTLOs.eRequestDatasetInitialization value = CalculateInitializationRequestValue(isRequired);
                // Observation starts before the request value is written, so a state change caused
                // by the write cannot be missed.
                if (isRequired)
                {
                    Types.tAttributeFlags attributeFlags;
                    Types.tParamFlags paramFlags;
                    _deviceDriver.StartObserve(attInitState, Types.eOnOfflineIdx.Local, OnDatasetInitializationStateChanged, out attributeFlags, out paramFlags);
                }
                // For a request that is not required, this write is the only step and the result
                // stays Unknown.
                _deviceDriver.ValueMenuItemSetValue(attId, Types.eOnOfflineIdx.Local, value, null);
                if (isRequired)
                {
                    // A timeout is not treated as an error: the result is Unknown and the caller
                    // carries on.
                    if (!_DatasetRequestInfo.WaitForDeviceDriverInitialization.WaitOne(c_DeviceDriverInitializationTimeout, false))
                    {
                        Tracer.Trace(TRACE_MODULE.TM_COMM, TRACE_LEVEL.INFO, string.Format("Request to the device driver to initialize {0} dataset timed out. Trying to continue normally.", _DatasetRequestInfo.Dataset.ToString()));
                        result = DatasetRequestResult.Unknown;
                    }
                    else
                    {
                        result = _result;
                    }
                    // Runs whether the wait timed out or was signalled, so the observer is
                    // detached again after a required request.
                    _deviceDriver.StopObserve(attInitState, Types.eOnOfflineIdx.Local, OnDatasetInitializationStateChanged);
                }
            }
            else
            {
                Tracer.Trace(TRACE_MODULE.TM_COMM, TRACE_LEVEL.INFO, "It was not possible to request from the device driver to initialize a dataset as it does not provide the according Host TLOs.");
                result = DatasetRequestResult.Unknown;
            }

            return result;
        }

        /// <summary>
        /// Maps the dataset and isRequired to one of four request values and keeps
        /// WaitForDatasetState in step with it. A required request ORs in the matching Initialized
        /// flag; otherwise that flag is cleared. Example: Dataset CURRENT with isRequired true
        /// yields InitializeCurrentDataset and adds CurrentDatasetInitialized. Any other dataset
        /// with isRequired false yields AbortSettingsDatasetInitialization and removes
        /// SettingsDatasetInitialized.
        /// </summary>
        private HostTLOs.eRequestDatasetInitialization CalculateInitializationRequestValue(bool isRequired)
        {
            HostTLOs.eRequestDatasetInitialization value = 0;

            // Only CURRENT takes this branch; every other DATASET value is handled as the settings
            // dataset.
            if (_DatasetRequestInfo.Dataset == DATASET.CURRENT)
            {
                if (isRequired)
                {
                    value = HostTLOs.eRequestDatasetInitialization.InitializeCurrentDataset;
                    _DatasetRequestInfo.WaitForDatasetState |= HostTLOs.eDatasetInitializationState.CurrentDatasetInitialized;
                }
                else
                {
                    value = HostTLOs.eRequestDatasetInitialization.AbortCurrentDatasetInitialization;
                    _DatasetRequestInfo.WaitForDatasetState &= ~HostTLOs.eDatasetInitializationState.CurrentDatasetInitialized;
                }
            }
            else
            {
                if (isRequired)
                {
                    value = HostTLOs.eRequestDatasetInitialization.InitializeSettingsDataset;
                    _DatasetRequestInfo.WaitForDatasetState |= HostTLOs.eDatasetInitializationState.SettingsDatasetInitialized;
                }
                else
                {
                    value = HostTLOs.eRequestDatasetInitialization.AbortSettingsDatasetInitialization;
                    _DatasetRequestInfo.WaitForDatasetState &= ~HostTLOs.eDatasetInitializationState.SettingsDatasetInitialized;
                }
            }
            return value;
        }

    }
}
