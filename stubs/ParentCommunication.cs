// Stand-in for a parent communication component and the bus behind it (outside this project):
// one simulated field device with its own memory. Connect, transaction and disconnect requests
// are answered asynchronously through IFdtCommunicationEvents, computed from the request and
// the device's memory.
//   <ConnectRequest busAddress="A"/>                     -> <ConnectResponse communicationReference="R"/> (unknown address: error="...")
//   <TransactionRequest communicationReference="R" read="Name"/>          -> <TransactionResponse name="Name" value="V"/>
//   <TransactionRequest communicationReference="R" write="Name" value="V"/> -> <TransactionResponse name="Name" value="V"/>
//   <DisconnectRequest communicationReference="R"/>      -> <DisconnectResponse communicationReference="R"/>
using System;
using System.Collections;
using System.Threading;
using System.Xml;
using Jigfdt.Fdt100;

namespace FdtHost
{
    public class FieldDevice
    {
        public readonly string BusAddress;
        /// <summary>The device's variables by name.</summary>
        public readonly Hashtable Memory = Hashtable.Synchronized(new Hashtable());

        public FieldDevice(string busAddress)
        {
            BusAddress = busAddress;
        }
    }

    public class ParentCommunication : IFdtCommunication
    {
        private readonly FieldDevice _Device;
        private IFdtCommunicationEvents _Sink;
        private string _Reference;
        private int _Connections;

        public ParentCommunication(FieldDevice device)
        {
            _Device = device;
        }

        /// <summary>The reference of the open connection, or null.</summary>
        public string CommunicationReference
        {
            get { return _Reference; }
        }

        public bool ConnectRequest(object communicationEventSink, string invokeId, string protocolId, string request)
        {
            XmlElement connect = Element(request, "ConnectRequest");
            IFdtCommunicationEvents sink = communicationEventSink as IFdtCommunicationEvents;
            // This stub holds one connection at a time, so a second ConnectRequest while a
            // reference is open returns false, whereas a communication DTM in FDT serves
            // connections from several children.
            if (connect == null || sink == null || connect.GetAttribute("busAddress") == "" || _Reference != null)
            {
                return false;
            }
            string response;
            if (connect.GetAttribute("busAddress") == _Device.BusAddress)
            {
                _Sink = sink;
                _Reference = "Connection" + Interlocked.Increment(ref _Connections) + "@" + _Device.BusAddress;
                response = "<FDT><ConnectResponse communicationReference=\"" + _Reference + "\"/></FDT>";
            }
            else
            {
                response = "<FDT><ConnectResponse error=\"no device at bus address " + connect.GetAttribute("busAddress") + "\"/></FDT>";
            }
            Answer(delegate { sink.OnConnectResponse(invokeId, response); });
            return true;
        }

        public bool TransactionRequest(string invokeId, string request)
        {
            XmlElement transaction = Element(request, "TransactionRequest");
            IFdtCommunicationEvents sink = _Sink;
            if (transaction == null || sink == null || transaction.GetAttribute("communicationReference") != _Reference)
            {
                return false;
            }
            string name = transaction.HasAttribute("write") ? transaction.GetAttribute("write") : transaction.GetAttribute("read");
            if (transaction.HasAttribute("write"))
            {
                _Device.Memory[name] = transaction.GetAttribute("value");
            }
            string value = _Device.Memory.Contains(name) ? (string)_Device.Memory[name] : "";
            string response = "<FDT><TransactionResponse name=\"" + name + "\" value=\"" + value + "\"/></FDT>";
            Answer(delegate { sink.OnTransactionResponse(invokeId, response); });
            return true;
        }

        public bool DisconnectRequest(string invokeId, string request)
        {
            XmlElement disconnect = Element(request, "DisconnectRequest");
            IFdtCommunicationEvents sink = _Sink;
            if (disconnect == null || sink == null || disconnect.GetAttribute("communicationReference") != _Reference)
            {
                return false;
            }
            string response = "<FDT><DisconnectResponse communicationReference=\"" + _Reference + "\"/></FDT>";
            _Reference = null;
            _Sink = null;
            Answer(delegate { sink.OnDisconnectResponse(invokeId, response); });
            return true;
        }

        /// <summary>The bus drops the connection: the child is told with OnAbort.</summary>
        public void Abort()
        {
            IFdtCommunicationEvents sink = _Sink;
            string reference = _Reference;
            _Reference = null;
            _Sink = null;
            if (sink != null)
            {
                sink.OnAbort(reference);
            }
        }

        private static void Answer(WaitCallback answer)
        {
            ThreadPool.QueueUserWorkItem(delegate (object state) { Thread.Sleep(20); answer(state); });
        }

        private static XmlElement Element(string request, string name)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(request);
                return document.DocumentElement.SelectSingleNode("//*[local-name()='" + name + "']") as XmlElement;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
