/*
 * Parses one reader response when constructed, stripping CRLF pairs first, and turns the element
 * tree under the first child of the first CONNECTED_READERS element into a nested JObject. GetJson
 * sets _xmlNodeList, and GetElementByName and GetElementByNameInt32 iterate it, so GetJson has to
 * be called before either lookup.
 */
using System.Xml;
using Newtonsoft.Json.Linq;
using System;
using Newtonsoft.Json;

namespace AlneTia
{
    class BCReaderObj
    {

        private string _xmlStr = null;
        private XmlDocument _xmlDoc = null;
        private XmlNodeList _xmlNodeList = null;

        public BCReaderObj(string xmlStr)
        {
            this._xmlStr = xmlStr;
            this._xmlDoc = new XmlDocument();
            this._xmlDoc.PreserveWhitespace = false;
            this._xmlDoc.LoadXml(xmlStr.Replace("\r\n", ""));
        }

        public JObject GetJson()
        {
            // Keeps only the first child of CONNECTED_READERS, so any later reader elements in the
            // same response are ignored.
            _xmlNodeList = _xmlDoc.GetElementsByTagName("CONNECTED_READERS").Item(0).ChildNodes.Item(0).ChildNodes;

            return WalkXml(_xmlNodeList, null);
        }

        /// <summary>
        /// Builds one JSON object per element, with the parent's attributes as "attr_" keys and its
        /// children as keys, recursing into non-leaf children.
        /// </summary>
        private JObject WalkXml(XmlNodeList nodeList, XmlNode parent)
        {
            JObject currentJsonNode = new JObject();

            // Add the current parents attributes if they exist.
            if (parent != null)
            {
                if (parent.Attributes != null)
                {
                    foreach (XmlAttribute xa in parent.Attributes)
                    {
                        int ival = 0;
                        var key = String.Format("attr_{0}", xa.Name);

                        // Numeric attribute values become JSON integers; anything else stays a
                        // string.
                        if (Int32.TryParse(xa.Value, out ival))
                            currentJsonNode[key] = ival;
                        else
                            currentJsonNode[key] = xa.Value;
                    }
                }
            }

            foreach (XmlNode xmlNode in nodeList)
            {
                // A leaf is an element whose only child is a childless node with a value, such as
                // a text node. An empty element like <X/> has no children, so it falls to the else
                // branch and becomes an object.
                if (xmlNode.ChildNodes.Count == 1 &&
                    xmlNode.ChildNodes[0].HasChildNodes == false &&
                    xmlNode.ChildNodes[0].Value != null)
                {
                    int ival = 0;
                    if (Int32.TryParse(xmlNode.ChildNodes[0].Value, out ival))
                        currentJsonNode[xmlNode.Name] = ival;
                    else
                        currentJsonNode[xmlNode.Name] = xmlNode.ChildNodes[0].Value;
                }
                else
                {
                    string currentAttrib = "";
                    var idAttr = xmlNode.Attributes["ID"];
                    var funcIDAttr = xmlNode.Attributes["FUNC_ID"];

                    if (idAttr != null)
                    {
                        currentAttrib = idAttr.Value;
                    }
                    else if (funcIDAttr != null)
                    {
                        currentAttrib = funcIDAttr.Value;
                    }

                    var nodeKey = xmlNode.Name;
                    // An ID attribute takes priority over FUNC_ID. For example, <SLOT
                    // ID="2"><NAME>A</NAME></SLOT> becomes "SLOT_2": {"attr_ID": 2, "NAME": "A"}.
                    // Siblings that end up with the same key overwrite earlier ones.
                    if (currentAttrib != null && currentAttrib != "")
                    {
                        nodeKey = String.Format("{0}_{1}", xmlNode.Name, currentAttrib);
                    }
                    currentJsonNode[nodeKey] = WalkXml(xmlNode.ChildNodes, xmlNode);
                }
            }

            return currentJsonNode;
        }

        public string GetElementByName(string elementName)
        {
            foreach (XmlNode xmlNode in this._xmlNodeList)
            {
                if (xmlNode.Name == elementName)
                {
                    return xmlNode.ChildNodes[0].Value;
                }
            }

            // Only direct children are searched, and the first match wins.
            return "";
        }

        public int GetElementByNameInt32(string elementName)
        {
            // A missing element yields "", which Int32.Parse rejects with a FormatException.
            return Int32.Parse(this.GetElementByName(elementName));
        }
    }
}
