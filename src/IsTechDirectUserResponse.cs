/*
 * Maps an XML reply from a tech direct user check onto nested classes for XmlSerializer. The root
 * holds a result with a status string and a response that carries the user flag.
 */
namespace Torritix.SupportAssist.Client.Plugin.MyAccount
{
    using System.Xml.Serialization;

    public class IsTechDirectUserResponse
    {
        [XmlElement(ElementName = "IsTechDirectUserResult")]
        public IsTechDirectUserResult IsTechDirectUserResult { get; set; }
    }

    public class IsTechDirectUserResult
    {
        [XmlElement(ElementName = "responseStatus")]
        public string ResponseStatus { get; set; }

        [XmlElement(ElementName = "response")]
        public Response Response { get; set; }
    }

    public class Response
    {
        [XmlElement(ElementName = "responseField")]
        public string ResponseField { get; set; }

        /// <summary>
        /// XmlSerializer reads this as xs:boolean, so the element text must be true, false, 1 or 0.
        /// </summary>
        [XmlElement(ElementName = "TechDirectUser")]
        public bool TechDirectUser { get; set; }
    }
}
