/*
 * Holds license fields and converts them to and from an XML document whose root element has one
 * child element per field. Reading ToXML builds the document from the current property values.
 * Setting FromXML parses a document and assigns each recognised child back to its property, and
 * unknown children are ignored. The element names written in ToXML and matched in FromXML must
 * stay identical, or a value will not survive the round trip.
 */
using System;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace EditableGridSettings
{
    public class License
    {
        private Guid OrgIdData;
        private string OrgNameData;
        private int NoOfusersData;
        private DateTime ExpiryData;
        private string RelProdData;

        public Guid OrgGuid
        {
            get { return OrgIdData; }
            set { OrgIdData = value; }
        }
        public string OrgName
        {
            get { return OrgNameData; }
            set { OrgNameData = value; }
        }

        public int NoOfUsers
        {
            get { return NoOfusersData; }
            set { NoOfusersData = value; }
        }

        public DateTime ExpiryDate
        {
            get { return ExpiryData; }
            set { ExpiryData = value; }
        }
        public string RelProdNames
        {
            get { return RelProdData; }
            set { RelProdData = value; }
        }
        public string ToXML
        {
            get
            {
                // XElement turns typed content into XML text, so ExpiryDate is written in XML
                // date-time form and OrgGuid in its hyphenated form, both of which FromXML parses
                // back.
                XDocument doc = new XDocument(
                    new XElement("LANTEBEXLicense"

                    , new XElement("OrgGuid", OrgGuid)
                    , new XElement("OrgName", OrgName)
                    , new XElement("NoOfUsers", NoOfUsers)
                    , new XElement("ExpiryDate", ExpiryDate)
                    , new XElement("RelatedProdcutNames", RelProdNames)
                       ));
                return doc.ToString();
            }
        }
        public string FromXML
        {
            set
            {
                try
                {
                    XDocument doc = XDocument.Parse(value);

                    // Element returns null when the root element is missing, so the loop then
                    // throws; that exception is rewrapped by the catch below.
                    foreach (XElement ele in doc.Element("LANTEBEXLicense").Elements())
                    {

                        switch (ele.Name.LocalName)
                        {
                            case "OrgGuid":
                                OrgGuid = new Guid(ele.Value);
                                break;

                            case "OrgName":
                                OrgName = ele.Value;
                                break;
                            case "NoOfUsers":
                                int NoOfUsersData;
                                // An unparsable count leaves TryParse's output at 0, so NoOfUsers
                                // silently becomes 0 instead of the setter failing.
                                int.TryParse(ele.Value, out NoOfUsersData);
                                NoOfUsers = NoOfUsersData;
                                break;
                            case "ExpiryDate":
                                // DateTime.Parse reads the date-time text ToXML writes; text it
                                // cannot parse throws and is reported through the catch below.
                                ExpiryDate = DateTime.Parse(ele.Value);
                                break;
                            case "RelatedProdcutNames":
                                RelProdNames = ele.Value;
                                break;
                        }
                    }

                }

                catch (Exception ex)
                {
                    // Malformed XML, an invalid Guid or a bad date all reach the platform as a
                    // plugin exception that carries only the original message.
                    throw new InvalidPluginExecutionException(ex.Message);
                }
            }
        }
    }
}
