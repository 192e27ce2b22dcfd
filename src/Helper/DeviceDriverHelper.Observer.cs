using DeviceDriverAccess;

namespace CyleNor.Helper
{
	public sealed partial class DeviceDriverHelper
	{
		/// <summary>
		/// The driver's dataset state changed: once it holds every state the request waits for,
		/// the dataset is available and the waiting request goes on.
		/// </summary>
		private void OnDatasetInitializationStateChanged(int attributeId, Types.eOnOfflineIdx onOfflineIdx, object value)
		{
			HostTLOs.eDatasetInitializationState state = (HostTLOs.eDatasetInitializationState)value;
			if ((state & _DatasetRequestInfo.WaitForDatasetState) == _DatasetRequestInfo.WaitForDatasetState)
			{
				_result = DatasetRequestResult.Available;
				_DatasetRequestInfo.WaitForDeviceDriverInitialization.Set();
			}
		}
	}
}
