/*
 * Sends GET_SYS_CONFIG to the COM service and flattens each child of the first SYS_CONFIG element
 * into a JObject property. Values whose text parses as a number become integers; all others become
 * strings. A successful call adds no status fields.
 */
using CPCSCCOMSERVICELib;
using System;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace AlneTia
{
    class BCSystemConfigObj
    {
        public static JObject GetSysConfig()
        {
            var jObject = new JObject();

            try
            {
                string response = "";
                CtApiObj cisCmd = (CtApiObj)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("4B738C36-6652-4277-A3B2-7B6D55D774F5")));

                response = "";
                string command = "GET_SYS_CONFIG";
                // The response string is passed by ref and receives the returned XML.
                cisCmd.Info(ref command, ref response);
                Console.WriteLine(response);

                var doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                doc.LoadXml(response.Replace("\r\n", ""));
                foreach (XmlNode node in doc.GetElementsByTagName("SYS_CONFIG").Item(0).ChildNodes)
                {
                    int ival = 0;
                    // InnerText joins all descendant text, so nested children collapse into one
                    // value.
                    if (Int32.TryParse(node.InnerText, out ival))
                        jObject[node.Name] = ival;
                    else
                        jObject[node.Name] = node.InnerText;
                }
            }
            catch (Exception exp)
            {
                // On failure, properties added before the exception are kept alongside the status
                // fields.
                jObject["status"] = exp.HResult;
                jObject["status_desc"] = exp.Message;
            }

            return jObject;
        }
    }
}
