/*
 * Declares the callback signatures for the namespace: two argument-free delegates that return bool
 * or nothing, three request delegates that take an invoke id and a fieldbus frame and return a
 * bool, and notification delegates that each pass one value, mostly as a single parameter named
 * Changed, whose type varies from bool and int to arrays, strings and FDT enums.
 */
namespace CyleNor
{
    public delegate bool AsyncBool();

    public delegate void AsyncVoid();

    public delegate void AvailableChanged(
        bool Changed);

    public delegate void DelegateActiveXChange(
        bool bOpened,
        int functionId,
        string instanceId,
        int nInstances);

    /// <summary>
    /// Has the same invokeId, fieldbusFrame and bool result shape as the disconnect and transaction
    /// request delegates, so one method signature can be bound to any of the three.
    /// </summary>
    public delegate bool DelegateAsyncConnectRequest(
        string invokeId,
        string fieldbusFrame);

    public delegate void DelegateCommunicationStateChanged(
        bool bHasCommunication);

    public delegate bool DelegateDisconnectRequest(
        string invokeId,
        string fieldbusFrame);

    public delegate void DelegateLanguageChanged(
        int iLanguageId);

    public delegate void DelegateOnlineStateChanged(
        bool bIsOnline);

    /// <summary>
    /// Passes both the previous and the new FDT_STATE, so a handler can react to a particular
    /// transition and not only to the state reached.
    /// </summary>
    public delegate void DelegateStateChanged(
        ZenbeFen.BaseDefinitions.FDT_STATE oldState,
        ZenbeFen.BaseDefinitions.FDT_STATE newState);

    public delegate bool DelegateTransactionRequest(
        string invokeId,
        string fieldbusFrame);

    /// <summary>
    /// Hands the documentation text together with an error flag and description, so a handler
    /// receives the outcome and any error details in a single call.
    /// </summary>
    public delegate void DocumentationFinished(
        string documentation,
        bool errorOccurred,
        string errorDescription);

    public delegate void EditDisplayItemsChanged(
        int[] Changed);

    public delegate void HandlingChanged(
        ZenbeFen.BaseDefinitions.HANDLING Changed);

    public delegate void IconChanged(
        int Changed);

    public delegate void ObjectChanged(
        CWGenericDataType Changed);

    public delegate void RangeChanged(
        object[] Changed);

    public delegate void StatusChanged(
        ZenbeFen.BaseDefinitions.OBJECT_STATUS Changed);

    public delegate void UnitChanged(
        string Changed);

    public delegate void ValidEnumsChanged(
        int[] Changed);

    public delegate void ValidityChanged(
        bool Changed);

    public delegate void ValueChanged(
        object Changed);

    public delegate void WriteAsOneItemsChanged(
        int[] Changed);
}
