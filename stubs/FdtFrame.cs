// Stand-in for the FDT frame application (the host that loads DTMs; not rebuilt here): it records
// every event a DTM sends, holds the dataset lock per system tag, saves a DTM into its own store
// when asked, keeps a topology of the DTMs it was given and of created children, answers user
// dialogs, keeps the audit trail's transactions, and plays the GUI container for a function.
using System;
using System.Collections;
using System.Threading;
using System.Xml;
using CWBASEINTERFACESLib;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;

namespace FdtHost
{
    public class FdtFrame : IFdtContainer, IDtmEvents, IFdtDialog, IFdtTopology, IFdtAuditTrail
    {
        private class Node
        {
            public string Parent;
            public string DeviceType;
            public object Dtm;
            public int References;
        }

        private readonly ArrayList _Events = new ArrayList();
        private readonly Hashtable _Locks = new Hashtable();
        private readonly Hashtable _Nodes = new Hashtable();
        private readonly Hashtable _Store = new Hashtable();
        private int _ChildCount;

        /// <summary>The button the user presses in a user dialog; null takes the message's default.</summary>
        public string DialogButton;

        /// <summary>Audit-trail transactions that are open.</summary>
        public int OpenAuditTransactions;

        /// <summary>Each event a DTM sent, as "Name(arguments)", in the order received.</summary>
        public string[] Events
        {
            get { lock (_Events) return (string[])_Events.ToArray(typeof(string)); }
        }

        /// <summary>Hosts a DTM under its system tag, below a parent (null for a root).</summary>
        public void AddDtm(string systemTag, object dtm, string parentTag)
        {
            Node node = new Node();
            node.Dtm = dtm;
            node.Parent = parentTag;
            lock (_Nodes) _Nodes[systemTag] = node;
        }

        /// <summary>What the frame last saved for a system tag, or null.</summary>
        public byte[] Stored(string systemTag)
        {
            lock (_Store) return (byte[])_Store[systemTag];
        }

        public bool IsLocked(string systemTag)
        {
            lock (_Locks) return _Locks.Contains(systemTag);
        }

        /// <summary>Waits until an event that starts with the text has come, at most the time given.</summary>
        public bool WaitFor(string eventStart, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (_Events)
            {
                while (true)
                {
                    foreach (string e in _Events)
                    {
                        if (e.StartsWith(eventStart)) return true;
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(_Events, left);
                }
            }
        }

        public void ClearEvents()
        {
            lock (_Events) _Events.Clear();
        }

        protected void Record(string name, params object[] args)
        {
            lock (_Events)
            {
                _Events.Add(name + "(" + string.Join(",", Array.ConvertAll(args, a => Convert.ToString(a))) + ")");
                Monitor.PulseAll(_Events);
            }
        }

        #region GUI container
        /// <summary>Opens the GUI of a function in a container control, as a frame's GUI container does.</summary>
        public bool OpenGui(ICWGUIConnProvider dtm, int functionId, string invokeId)
        {
            return dtm.GetGuiConnector().StartActiveXModule(functionId, invokeId, new object());
        }

        public bool CloseGui(ICWGUIConnProvider dtm, int functionId, string invokeId)
        {
            return dtm.GetGuiConnector().CloseActiveXModule(functionId, invokeId);
        }
        #endregion

        #region IFdtContainer
        /// <summary>
        /// A frame returns the folder that holds its FDT XML schemas; this stub returns a fixed
        /// value that names no folder.
        /// </summary>
        public string GetXmlSchemaPath()
        {
            return "";
        }

        public bool LockDataSet(string systemTag)
        {
            lock (_Locks)
            {
                if (_Locks.Contains(systemTag)) return false;
                _Locks[systemTag] = true;
            }
            Record("LockDataSet", systemTag);
            return true;
        }

        public bool UnlockDataSet(string systemTag)
        {
            lock (_Locks)
            {
                if (!_Locks.Contains(systemTag)) return false;
                _Locks.Remove(systemTag);
            }
            Record("UnlockDataSet", systemTag);
            return true;
        }

        public void SaveRequest(string systemTag)
        {
            Record("SaveRequest", systemTag);
            Node node;
            lock (_Nodes) node = (Node)_Nodes[systemTag];
            UCOMIPersistStreamInit persist = node == null ? null : node.Dtm as UCOMIPersistStreamInit;
            if (persist != null)
            {
                ComStream stream = new ComStream();
                persist.Save(stream, true);
                lock (_Store) _Store[systemTag] = stream.ToArray();
            }
        }
        #endregion

        #region IDtmEvents
        public void OnApplicationClosed(string invokeId) { Record("OnApplicationClosed", invokeId); }
        public void OnDownloadFinished(string invokeId, bool success) { Record("OnDownloadFinished", invokeId, success); }
        public void OnErrorMessage(string systemTag, string errorMessage) { Record("OnErrorMessage", systemTag, errorMessage); }
        public void OnFunctionChanged(string systemTag) { Record("OnFunctionChanged", systemTag); }
        public void OnInvokedFunctionFinished(string invokeId, bool success) { Record("OnInvokedFunctionFinished", invokeId, success); }
        public void OnOnlineStateChanged(string systemTag, bool onlineState) { Record("OnOnlineStateChanged", systemTag, onlineState); }
        /// <summary>
        /// The parameter argument is dropped here, so the entry holds only the system tag, as in
        /// OnParameterChanged(Device1).
        /// </summary>
        public void OnParameterChanged(string systemTag, string parameter) { Record("OnParameterChanged", systemTag); }
        public void OnPreparedToRelease(string systemTag) { Record("OnPreparedToRelease", systemTag); }
        public void OnPreparedToReleaseCommunication(string systemTag) { Record("OnPreparedToReleaseCommunication", systemTag); }
        public void OnPrint(string systemTag, string functionCall) { Record("OnPrint", systemTag, functionCall); }
        /// <summary>
        /// The title is dropped, so a call with Device1, a title, 0 and false is recorded as
        /// OnProgress(Device1,0,False).
        /// </summary>
        public void OnProgress(string systemTag, string title, short percent, bool show) { Record("OnProgress", systemTag, percent, show); }
        public void OnScanResponse(string invokeId, string response) { Record("OnScanResponse", invokeId, response); }
        public void OnUploadFinished(string invokeId, bool success) { Record("OnUploadFinished", invokeId, success); }
        #endregion

        #region IFdtDialog
        /// <summary>Answers with the chosen button, else with the message's default button.</summary>
        public virtual string UserDialog(string systemTag, string dialogData)
        {
            // A frame shows this dialog to a user and waits for the answer; this stub shows
            // nothing, replies at once and always sets resultStatus to ok.
            Record("UserDialog", systemTag);
            string button = DialogButton;
            if (button == null)
            {
                XmlDocument message = new XmlDocument();
                message.LoadXml(dialogData);
                XmlElement userMessage = message.GetElementsByTagName("FDTUserMessage")[0] as XmlElement;
                button = userMessage == null ? "" : userMessage.GetAttribute("messageDefault");
            }
            return "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:FDTUserMessageSchema.xml\"><FDTUserMessage resultStatus=\"ok\" resultMessage=\"" + button + "\"/></FDT>";
        }
        #endregion

        #region IFdtAuditTrail
        public bool StartTransaction(string systemTag)
        {
            Interlocked.Increment(ref OpenAuditTransactions);
            Record("AuditTrailStart", systemTag);
            return true;
        }

        public void EndTransaction(string systemTag)
        {
            Interlocked.Decrement(ref OpenAuditTransactions);
            Record("AuditTrailEnd", systemTag);
        }

        public virtual void AddEntry(string systemTag, string entry)
        {
            Record("AuditTrailEntry", systemTag, entry);
        }
        #endregion

        #region IFdtTopology
        /// <summary>The channel path starts with the parent's system tag ("Parent" or "Parent/Channel").</summary>
        public string CreateChild(string deviceTypeInfo, string channelPath)
        {
            // A frame creates a child DTM for the device type; this stub only stores a node
            // without a DTM under a new tag (Child1, Child2 and so on), so GetDtmForSystemTag
            // gives null for it.
            Node node = new Node();
            node.Parent = channelPath.Split('/')[0];
            node.DeviceType = deviceTypeInfo;
            string systemTag = "Child" + Interlocked.Increment(ref _ChildCount);
            lock (_Nodes) _Nodes[systemTag] = node;
            Record("CreateChild", systemTag, channelPath);
            return systemTag;
        }

        public string DeviceTypeOf(string systemTag)
        {
            lock (_Nodes) return _Nodes.Contains(systemTag) ? ((Node)_Nodes[systemTag]).DeviceType : null;
        }

        public bool DeleteChild(string systemTag, string channelPath)
        {
            lock (_Nodes)
            {
                Node node = (Node)_Nodes[systemTag];
                if (node == null || node.Parent != channelPath.Split('/')[0]) return false;
                _Nodes.Remove(systemTag);
            }
            return true;
        }

        public bool MoveChild(string systemTag, string destinationPath)
        {
            lock (_Nodes)
            {
                Node node = (Node)_Nodes[systemTag];
                if (node == null) return false;
                node.Parent = destinationPath.Split('/')[0];
            }
            return true;
        }

        public string GetParentNodes(string systemTag)
        {
            string parent;
            lock (_Nodes)
            {
                Node node = (Node)_Nodes[systemTag];
                if (node == null) return null;
                parent = node.Parent;
            }
            string list = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMTopologySchema.xml\"><DtmParentList>";
            if (parent != null)
            {
                list += "<DtmPrimaryParentSystemTag systemTag=\"" + parent + "\"/><DtmSystemTagList><DtmSystemTag systemTag=\"" + parent + "\"/></DtmSystemTagList>";
            }
            return list + "</DtmParentList></FDT>";
        }

        public string GetChildNodes(string systemTag, string channelPath)
        {
            // The channel path is ignored, so every node whose parent is the system tag is listed,
            // while FDT asks only for the children on that channel.
            string list = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMTopologySchema.xml\"><DtmChildList><DtmSystemTagList>";
            lock (_Nodes)
            {
                foreach (DictionaryEntry entry in _Nodes)
                {
                    if (((Node)entry.Value).Parent == systemTag)
                    {
                        list += "<DtmSystemTag systemTag=\"" + entry.Key + "\"/>";
                    }
                }
            }
            return list + "</DtmSystemTagList></DtmChildList></FDT>";
        }

        public IDtm GetDtmForSystemTag(string systemTag)
        {
            lock (_Nodes)
            {
                Node node = (Node)_Nodes[systemTag];
                if (node == null || !(node.Dtm is IDtm)) return null;
                node.References++;
                return (IDtm)node.Dtm;
            }
        }

        public bool ReleaseDtmForSystemTag(string systemTag)
        {
            lock (_Nodes)
            {
                Node node = (Node)_Nodes[systemTag];
                if (node == null || node.References == 0) return false;
                node.References--;
            }
            return true;
        }

        public int References(string systemTag)
        {
            lock (_Nodes) return _Nodes.Contains(systemTag) ? ((Node)_Nodes[systemTag]).References : 0;
        }

        public string GetDtmInfoList()
        {
            string list = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMInformationSchema.xml\"><DtmInfoList>";
            lock (_Nodes)
            {
                foreach (DictionaryEntry entry in _Nodes)
                {
                    list += "<DtmInfo systemTag=\"" + entry.Key + "\"/>";
                }
            }
            return list + "</DtmInfoList></FDT>";
        }
        #endregion
    }
}
