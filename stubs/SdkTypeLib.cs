// Stand-in for the SDK type library (an outside component): the asynchronous status object, the
// language helper and the messaging between modules of one process, with the members the
// framework calls.
using System;
using System.Collections;

namespace SDKTYPELIBLib
{
    public enum enumSDKAsyncStatus
    {
        enSDKAsyncStatus_Running,
        enSDKAsyncStatus_Finished,
        enSDKAsyncStatus_Error
    }

    public interface ISDKAsyncStatus
    {
        object Result { get; set; }
        enumSDKAsyncStatus Status { get; set; }
        string ErrorInformation { get; set; }
    }

    public interface ICWAsyncStatus
    {
    }

    /// <summary>A plain status object that a sender hands in and reads back.</summary>
    public class SDKAsyncStatus : ISDKAsyncStatus, ICWAsyncStatus
    {
        public object Result { get; set; }
        public enumSDKAsyncStatus Status { get; set; }
        public string ErrorInformation { get; set; }
    }
}

namespace SDKTYPELIBLib.Extension.Localization
{
    /// <summary>
    /// Texts may carry one entry per language, "|en|Open|de|Oeffnen"; Localize picks the entry of
    /// the normalized language "|de|", else the English one, else returns the text as it is.
    /// </summary>
    public static class DDLocalizer
    {
        public static string NormalizeLanguageId(string languageId)
        {
            return "|" + (languageId ?? "").Trim('|').ToLowerInvariant() + "|";
        }

        public static string Localize(string text, string normalizedLanguage)
        {
            if (text == null || !text.StartsWith("|"))
            {
                return text;
            }
            string entry = Entry(text, normalizedLanguage);
            return entry ?? Entry(text, "|en|") ?? text;
        }

        private static string Entry(string text, string tag)
        {
            int start = text.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }
            start += tag.Length;
            int end = text.IndexOf('|', start);
            return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
        }
    }
}

namespace SDKTYPELIBLib.Extension.InterModuleCommunication
{
    public interface ISDKInteractionClient
    {
        bool ReceiveMessage(string senderModuleId, bool broadcastMessage, string messageName, object messageData, SDKTYPELIBLib.ISDKAsyncStatus messageStatus);
    }

    /// <summary>
    /// Registers a module under its id; SendMessage delivers a message to the module registered
    /// under the receiver id, or to every other module when it is a broadcast.
    /// </summary>
    public class SDKInteractionController
    {
        private static readonly Hashtable _Clients = new Hashtable();

        public SDKInteractionController(string moduleId, ISDKInteractionClient client)
        {
            lock (_Clients)
            {
                _Clients[moduleId] = client;
            }
        }

        public static bool SendMessage(string senderModuleId, string receiverModuleId, string messageName, object messageData, SDKTYPELIBLib.ISDKAsyncStatus messageStatus)
        {
            ISDKInteractionClient client;
            lock (_Clients)
            {
                client = _Clients[receiverModuleId] as ISDKInteractionClient;
            }
            return client != null && client.ReceiveMessage(senderModuleId, false, messageName, messageData, messageStatus);
        }

        public static void Broadcast(string senderModuleId, string messageName, object messageData, SDKTYPELIBLib.ISDKAsyncStatus messageStatus)
        {
            ArrayList clients;
            lock (_Clients)
            {
                clients = new ArrayList(_Clients.Values);
            }
            foreach (ISDKInteractionClient client in clients)
            {
                client.ReceiveMessage(senderModuleId, true, messageName, messageData, messageStatus);
            }
        }
    }
}
