/*
 * Bundles what is needed to wait on one dataset: the dataset itself, an event, and the
 * initialization state being waited for. The dataset is fixed at construction, while the event and
 * the awaited state can be replaced or changed through their setters.
 */
namespace CyleNor.Helper
{
    /// <summary>
    /// Class DeviceDriverDatasetRequestInfo
    /// </summary>
    public class DeviceDriverDatasetRequestInfo
    {
        private System.Threading.AutoResetEvent _waitForDeviceDriverInitialization;
        private DeviceDriverAccess.HostTLOs.eDatasetInitializationState _waitForDatasetState;
        /// <summary>
        /// Assigned only in the constructor, since its property has no setter.
        /// </summary>
        private ZenbeFen.BaseDefinitions.DATASET _dataset;

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceDriverDatasetRequestInfo(ZenbeFen.BaseDefinitions.DATASET dataset)
        {
            _dataset = dataset;
            // Starts unsignaled, so a wait blocks until something sets it; as an auto-reset event,
            // each Set releases one waiting thread and then resets.
            _waitForDeviceDriverInitialization = new System.Threading.AutoResetEvent(false);
            // Starts at None until a caller assigns the state to wait for.
            _waitForDatasetState = DeviceDriverAccess.HostTLOs.eDatasetInitializationState.None;
        }

        /// <summary>
        /// Get/Set the waiting Event
        /// </summary>
        public System.Threading.AutoResetEvent WaitForDeviceDriverInitialization
        {
            get { return _waitForDeviceDriverInitialization; }
            set { _waitForDeviceDriverInitialization = value; }
        }

        /// <summary>
        /// Get/Set the waiting Dataset state
        /// </summary>
        public DeviceDriverAccess.HostTLOs.eDatasetInitializationState WaitForDatasetState
        {
            get { return _waitForDatasetState; }
            set { _waitForDatasetState = value; }
        }

        /// <summary>
        /// Get the waiting Dataset
        /// </summary>
        public ZenbeFen.BaseDefinitions.DATASET Dataset
        {
            get { return _dataset; }
        }
    }
}
