// Stand-in declarations of the FDT 1.2 interfaces that the frame application defines (outside
// this project): only the members the framework calls or implements, as plain C# interfaces.
namespace Jigfdt.Fdt100
{
    public interface IDtm
    {
        bool Config(string userInfo);
        bool Environment(string systemTag, IFdtContainer container);
        string GetFunctions(string operationState);
        bool InitNew(string deviceType);
        bool InvokeFunctionRequest(string invokeId, string functionCall);
        bool PrepareToDelete();
        bool PrepareToRelease();
        bool PrepareToReleaseCommunication();
        bool PrivateDialogEnabled(bool enabled);
        bool ReleaseCommunication();
        bool SetCommunication(IFdtCommunication communication);
        bool SetLanguage(int languageId);
    }

    public interface IDtmParameter
    {
        string GetParameters(string parameterPath);
        bool SetParameters(string parameterPath, string FdtXmlDocument);
    }

    public interface IDtmInformation
    {
        string GetInformation();
    }

    public interface IDtmActiveXInformation
    {
        string GetActiveXGuid(string functionCall);
        string GetActiveXProgId(string functionCall);
    }

    public interface IDtmDocumentation
    {
        string GetDocumentation(string strXMLFDTFunctionCall);
    }

    public interface IDtmImportExport
    {
        bool Export(System.Runtime.InteropServices.UCOMIStream streamExport);
        bool Import(System.Runtime.InteropServices.UCOMIStream streamImport);
    }

    public interface IFdtEvents
    {
        void OnChildParameterChanged(string systemTag);
        void OnLockDataSet(string systemTag, string userName);
        void OnParameterChanged(string systemTag, string parameter);
        bool OnUnlockDataSet(string systemTag, string userName);
    }

    public interface IFdtCommunicationEvents
    {
        void OnAbort(string communicationReference);
        void OnConnectResponse(string invokeId, string response);
        void OnDisconnectResponse(string invokeId, string response);
        void OnTransactionResponse(string invokeId, string response);
    }

    public interface IDtmOnlineParameter
    {
        bool CancelAction(string invokeId);
        bool DownloadRequest(string invokeId, string parameterPath);
        bool UploadRequest(string invokeId, string parameterPath);
    }

    public interface IDtmChannel
    {
        IFdtChannelCollection GetChannels();
    }

    public interface IFdtChannelCollection
    {
        int Count { get; }
        IFdtChannel get_Item(ref object pvarIndex);
    }

    /// <summary>
    /// Declares no members here, whereas the FDT 1.2 IFdtChannel has methods such as
    /// GetChannelParameters and SetChannelParameters, so a class implementing this stub need not
    /// provide them.
    /// </summary>
    public interface IFdtChannel
    {
    }

    public interface IFdtContainer
    {
        string GetXmlSchemaPath();
        bool LockDataSet(string systemTag);
        bool UnlockDataSet(string systemTag);
        void SaveRequest(string systemTag);
    }

    public interface IDtmEvents
    {
        void OnApplicationClosed(string invokeId);
        void OnDownloadFinished(string invokeId, bool success);
        void OnErrorMessage(string systemTag, string errorMessage);
        void OnFunctionChanged(string systemTag);
        void OnInvokedFunctionFinished(string invokeId, bool success);
        void OnOnlineStateChanged(string systemTag, bool onlineState);
        void OnParameterChanged(string systemTag, string parameter);
        void OnPreparedToRelease(string systemTag);
        void OnPreparedToReleaseCommunication(string systemTag);
        void OnPrint(string systemTag, string functionCall);
        void OnProgress(string systemTag, string title, short percent, bool show);
        void OnScanResponse(string invokeId, string response);
        void OnUploadFinished(string invokeId, bool success);
    }

    /// <summary>The frame's audit trail: a transaction groups the entries of one up- or download.</summary>
    public interface IFdtAuditTrail
    {
        bool StartTransaction(string systemTag);
        void EndTransaction(string systemTag);
        void AddEntry(string systemTag, string entry);
    }

    public interface IFdtCommunication
    {
        bool ConnectRequest(object communicationEventSink, string invokeId, string protocolId, string request);
        bool TransactionRequest(string invokeId, string request);
        bool DisconnectRequest(string invokeId, string request);
    }

    public interface IFdtTopology
    {
        string CreateChild(string deviceTypeInfo, string channelPath);
        bool DeleteChild(string systemTag, string channelPath);
        bool MoveChild(string systemTag, string destinationPath);
        string GetParentNodes(string systemTag);
        string GetChildNodes(string systemTag, string channelPath);
        IDtm GetDtmForSystemTag(string systemTag);
        bool ReleaseDtmForSystemTag(string systemTag);
        string GetDtmInfoList();
    }

    public interface IFdtDialog
    {
        string UserDialog(string systemTag, string dialogData);
    }
}
