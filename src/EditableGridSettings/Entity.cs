/*
 * Declares data-contract shapes for a record that has a logical name and an array of string
 * key-value pairs, with the pair members serialized as "Key" and "Value".
 */
using System.Runtime.Serialization;

namespace EditableGridSettings
{
    [DataContract]
    public class LicenseEntity
    {
        [DataMember]
        public string LogicalName;
        [DataMember]
        public Attributes[] Attributes;
    }

    [DataContract]
    public class Attributes
    {
        [DataMember(Name = "Key")]
        public string Key;
        [DataMember(Name = "Value")]
        public string Value;
    }
}
