using CPCSCCOMSERVICELib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace AlneTia
{
    class BCReaderManager
    {
        // Command
        private const string XML_CMD_GET_CONNECTED_READERS = "GET_CONNECTED_READERS";

        // Tag
        private const string XML_TAG_CONNECTED_READERS = "CONNECTED_READERS";

        // Attribute
        private const string XML_ATTRIB_ID = "ID";

        /*
         * Get all the reader info as a Json payload.
         */
        public static JObject GetReaderDataJson()
        {
            // Return
            var jObject = new JObject();

            // Tmp Objects
            var list = new List<BCReaderObj>();
            var responseXmlStr = "";

            try
            {
                var responseXml = new XmlDocument();
                var readerTypes = new List<int>();

                // First get the list of connected readers.
                CtApiObj cisCmd = (CtApiObj)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("4B738C36-6652-4277-A3B2-7B6D55D774F5")));

                jObject["status"] = 0;
                jObject["status_desc"] = "OK";

                // Find all Reader Types in the Connected Readers, this is required in the next call.
                string command = XML_CMD_GET_CONNECTED_READERS;
                cisCmd.Info(ref command, ref responseXmlStr);
                responseXml.PreserveWhitespace = false;
                responseXml.LoadXml(responseXmlStr.Replace("\r\n", ""));

                foreach (XmlNode reader in responseXml.GetElementsByTagName(XML_TAG_CONNECTED_READERS).Item(0).ChildNodes)
                {
                    int readerType = Int32.Parse(reader.Attributes[XML_ATTRIB_ID].Value);
                    readerTypes.Add(readerType);
                }

                int readerCount = readerTypes.Count();
                jObject["count"] = readerTypes.Count();

                for (int i = 0; i < readerCount; i++)
                {
                    // Request a full setup with detailed information for every reader type.
                    responseXmlStr = string.Format("<PARAMETER><READER_TYPE>{0}</READER_TYPE></PARAMETER>", readerTypes[i]);
                    command = XML_CMD_GET_CONNECTED_READERS;
                    cisCmd.Info(ref command, ref responseXmlStr);

                    var item = new BCReaderObj(responseXmlStr);
                    list.Add(item);
                }

                // Build output as a Json.
                for( int i = 0; i < list.Count(); i++ )
                {
                    var reader = list[i];

                    jObject[string.Format("reader_{0}", i)] = reader.GetJson();
                }
            }
            catch (Exception exp)
            {
                jObject["status"] = exp.HResult;
                jObject["status_desc"] = exp.Message;
            }

            return jObject;
        }

        /*
         * Get CPCS system configuration info as a Json payload.
         */
        public static JObject GetSystemDataJson()
        {
            return BCSystemConfigObj.GetSysConfig();
        }
    }
}
