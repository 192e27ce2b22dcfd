/*
 * Loads translation dictionaries from files into one string map and answers lookups, both through
 * direct calls and through SDK interaction messages. The abstract DtmDictionary owns the map, the
 * message controller and the order in which files load. Subclasses supply the file names and a
 * parser that feeds entries in through AddEntry. DdfDictionary reads blocks made of a key line,
 * then value lines, ended by a blank line. A lookup falls back to the key itself, so untranslated
 * keys pass through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using CyleNor.Localization;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;
using SDKTYPELIBLib.Extension.InterModuleCommunication;

namespace CyleNor.Localization
{
    /// <summary>
    /// This class distincts between the different file formats which can be used, example DTM-Dictionary.xml or DTM-Dictionary.ddf
    /// </summary>
    public abstract class DtmDictionary : ISDKInteractionClient
    {
        #region private fields
        /// <summary>
        /// StringDictionary compares keys case-insensitively, and AddEntry writes through the
        /// indexer, so a later file overrides an earlier entry with the same key.
        /// </summary>
        private StringDictionary _dictionary;
        protected CWTracer _tracer;
        private SDKInteractionController _interactionController;
        #endregion

        #region protected abstract properties
        protected abstract string DictionaryFileName
        {
            get;
        }
        protected abstract string VendorDictionaryFileName
        {
            get;
        }
        #endregion

        #region protected abstract methods
        protected abstract void LoadDictionaryInternal(string path);
        #endregion

        public SDKInteractionController MessagingClient
        {
            get
            {
                return _interactionController;
            }
        }

        public DtmDictionary(CWTracer tracer)
        {
            _tracer = tracer;
            _dictionary = new StringDictionary();
            // Passes this instance as the client under the id "DtmDictionary".
            _interactionController = new SDKInteractionController("DtmDictionary", this);
        }

        #region ISDKInteractionClient Members

        public bool ReceiveMessage(string senderModuleId, bool broadcastMessage, string messageName, object messageData, SDKTYPELIBLib.ISDKAsyncStatus messageStatus)
        {
            // True means the reply was written synchronously into messageStatus. Broadcasts, or
            // messages without a status object, get false and no result. The unknown-format branch
            // still returns true, with the error set in the status.
            bool syncReply = true;

            if (messageStatus == null || broadcastMessage)
            {
                syncReply = false;
            }
            else if (messageData is Array)
            {
                // Each element is translated. The result array has the same number of elements as
                // the input.
                Array stringArray = (Array) messageData;
                string[] result = DictionaryLookup(stringArray);

                messageStatus.Result = result;
                messageStatus.Status = SDKTYPELIBLib.enumSDKAsyncStatus.enSDKAsyncStatus_Finished;
            }
            else if (messageData is String)
            {
                String result = DictionaryLookup((String) messageData);

                messageStatus.Result = result;
                messageStatus.Status = SDKTYPELIBLib.enumSDKAsyncStatus.enSDKAsyncStatus_Finished;
            }
            else
            {
                // Reached for any other type, including a null messageData.
                messageStatus.ErrorInformation = "Unknown input format";
                messageStatus.Status = SDKTYPELIBLib.enumSDKAsyncStatus.enSDKAsyncStatus_Error;
            }


            return syncReply;
        }

        #endregion

        internal void LoadDeviceTypeDictionary(string dtmDataPath, DeviceTypeInfo deviceType)
        {
            // Each device-type-specific path is loaded in list order, so a later file wins on
            // duplicate keys.
            ArrayList dictionaryFileLocations = deviceType.SpecificFilePaths(dtmDataPath, DictionaryFileName);

            foreach (string dictionaryFile in dictionaryFileLocations)
            {
                LoadDictionaryInternal(dictionaryFile);
            }
        }

        internal void LoadDictionary(string path)
        {
            // override system dictionary
            string dictionaryFile = Path.Combine(path, DictionaryFileName);
            // The standard file loads first and the vendor file second, so vendor entries override
            // standard ones with the same key.
            LoadDictionaryInternal(dictionaryFile);

            dictionaryFile = Path.Combine(path, VendorDictionaryFileName);
            if (File.Exists(dictionaryFile))
            {
                LoadDictionaryInternal(dictionaryFile);
            }
        }
        internal string DictionaryLookup(string key)
        {
            // A key not found comes back unchanged. For example, "Unit_Bar" with no entry returns
            // "Unit_Bar".
            if (!_dictionary.ContainsKey(key))
            {
                return key;
            }
            else
            {
                return _dictionary[key];
            }
        }

        internal string[] DictionaryLookup(Array keyList)
        {
            string[] result = new string[keyList.Length];
            // Array input may come from COM with a nonzero lower bound, so the index is shifted to
            // keep the result zero-based. For example, bounds 1..3 fill result[0..2].
            // Convert.ToString turns a null element into an empty string, and that always maps to
            // itself because AddEntry rejects empty keys.
            int lowerBound = keyList.GetLowerBound(0);
            for (int i = lowerBound; i <= keyList.GetUpperBound(0); i++)
            {
                string key = Convert.ToString(keyList.GetValue(i));
                result[i - lowerBound] = DictionaryLookup(key);
            }
            return result;
        }

        /// <summary>
        /// the new entry is only added if key is not null and not empty and value is not null
        /// so variables in the dictionary can have empty names which can then be used to write seperation lines
        /// empty values are acceptable, too.
        /// We remove linebreaks from values in dictionaries, since newline and carriage return chars are illegal in .ddf files
        /// </summary>
        protected void AddEntry(string key, string value)
        {
            if (key != null && key != String.Empty && value != null)
            {
                // make linbreaks possible, System.Environment.NewLine is the portable linebreak
                string valueWithoutBreaks = value.Replace(@"\n", System.Environment.NewLine);

                _dictionary[key] = valueWithoutBreaks;
            }
        }
    }

    /// <summary>
    /// reader class for the ddf standard dictionary format, based on the TextParser classes
    /// </summary>
    class DdfDictionary : DtmDictionary
    {
        #region private constants
        private const string _dictionaryFileName = "DTM-Dictionary.ddf";
        private const string _vendorDictionaryFileName = "DTM-Dictionary-Vendor.ddf";
        #endregion

        public DdfDictionary(CWTracer tracer)
            : base(tracer)
        {
        }
        protected override string DictionaryFileName
        {
            get
            {
                return _dictionaryFileName;
            }
        }
        protected override string VendorDictionaryFileName
        {
            get
            {
                return _vendorDictionaryFileName;
            }
        }

        protected override void LoadDictionaryInternal(string dictionaryFile)
        {
            try
            {
                // A missing file is skipped silently. Any exception is traced and swallowed, so
                // entries added before the failure stay in the map.
                if (File.Exists(dictionaryFile))
                {
                    using (StreamReader sr = new StreamReader(dictionaryFile))
                    {
                        String line;
                        string value = null;
                        string key = null;
                        line = null;
                        bool collectValue = false;

                        // A line read while not collecting becomes the key. Later lines are joined
                        // to the value with no separator. For example, "Greeting", "Hello ",
                        // "World" and then a blank line store Greeting → "Hello World".
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line == string.Empty)
                            {
                                // each empty line inside the ddf file ends the reading of values of a variable
                                AddEntry(key, value);
                                collectValue = false;
                                // After a reset the key is empty, so any further blank lines call
                                // AddEntry with an empty key, which it ignores.
                                key = value = string.Empty;
                            }
                            else if (collectValue)
                            {
                                value += line;
                            }
                            else
                            {
                                key = line;
                                collectValue = true;
                            }
                        }
                        // Stores the last block when the file does not end with a blank line.
                        AddEntry(key, value);
                    }
                }
            }
            catch (Exception e)
            {
                _tracer.Exception(TRACE_MODULE.TRC_BASE, string.Format("Could not load dictionary from {0}", dictionaryFile), e);
            }
        }
    }
}
