using System;
using System.Xml;
using System.IO;
using System.Text;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Class contains all metadata for record file
    /// </summary>
    [Serializable]
    public class EndMetadata
    {
        // Enum for end reason.
        [SerializableAttribute]
        public enum EndReasons : short
        {
            Unknown = 0,
            Logoff,
            Rollover,
            Trigger,
            Incomplete,
            Dormant,
            Deny,
            //Defines the extend end reason that Recording is disabled,when a new record begin, the kind of situation will not trigger file end in agent.
            EndpointRecordEnded
        }

        /// <summary>
        /// SerializeToSoap does not read these fields. Its output comes from its parameters and
        /// fixed values.
        /// </summary>
        public Guid nextFileGuid;

        public long endTimeTicks;

        public long endTimeUtcTicks;

        public EndReasons endReason;

        /// <summary>
        /// this method serialize the object to soap
        /// </summary>
        /// <param name="endTimeTicks">time ticks relate the number of ticks which 
        /// elapsed from the start of this RecordFile to the time this recordend</param>
        /// <param name="endTimeUtcTicks">Time ticks that takes from DateTime.utc.now is based on local system time</param>
        /// <returns></returns>
        public MemoryStream SerializeToSoap(long endTimeTicks, long endTimeUtcTicks)
        {
            // Builds the SOAP-encoded document by hand. Element names and order follow the field
            // declarations.
            XmlDocument oDoc = new XmlDocument();
            XmlElement oSoapEnvelope = oDoc.CreateElement("SOAP-ENV", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
            oSoapEnvelope.SetAttribute("SOAP-ENV:encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/");
            oDoc.AppendChild(oSoapEnvelope);

            oSoapEnvelope.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            oSoapEnvelope.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            oSoapEnvelope.SetAttribute("xmlns:SOAP-ENC", "http://schemas.xmlsoap.org/soap/encoding/");
            oSoapEnvelope.SetAttribute("xmlns:clr", "http://schemas.microsoft.com/soap/encoding/clr/1.0");

            XmlElement oSoapBody = oDoc.CreateElement("SOAP-ENV", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
            oSoapEnvelope.AppendChild(oSoapBody);

            XmlElement oMetadataElement = oDoc.CreateElement("a1", "EndMetadata", "http://schemas.microsoft.com/clr/nsassem/SmAudCommon/SsRecCommon");
            oMetadataElement.SetAttribute("id", "ref-1");

            oSoapBody.AppendChild(oMetadataElement);

            XmlElement oMetadataNextFileGuidElem = oDoc.CreateElement("nextFileGuid");
            oMetadataElement.AppendChild(oMetadataNextFileGuidElem);

            // 'a' through 'k' inclusive gives eleven elements, one per Guid field, each written as
            // "0".
            for (char c = 'a'; c <= 'k'; c++)
            {
                XmlElement oMetadataNextFileGuidIntElem = oDoc.CreateElement("_" + c);
                oMetadataNextFileGuidIntElem.InnerText = "0";
                oMetadataNextFileGuidElem.AppendChild(oMetadataNextFileGuidIntElem);
            }

            XmlElement oMetadataEndTimeTicksElem = oDoc.CreateElement("endTimeTicks");
            oMetadataEndTimeTicksElem.InnerText = endTimeTicks.ToString();
            oMetadataElement.AppendChild(oMetadataEndTimeTicksElem);

            XmlElement oMetadataEndTimeUtcTicksElem = oDoc.CreateElement("endTimeUtcTicks");
            oMetadataEndTimeUtcTicksElem.InnerText = endTimeUtcTicks.ToString();
            oMetadataElement.AppendChild(oMetadataEndTimeUtcTicksElem);

            XmlElement oMetadataEndReasonElem = oDoc.CreateElement("endReason");
            // Written as the enum name, not its number, and fixed whatever endReason holds.
            oMetadataEndReasonElem.InnerText = "EndpointRecordEnded";
            oMetadataElement.AppendChild(oMetadataEndReasonElem);

            MemoryStream oStream = new MemoryStream();
            oDoc.Save(oStream);
            // Rewound so the caller reads from the start. The caller owns the returned stream.
            oStream.Seek(0, SeekOrigin.Begin);

            return oStream;
        }

        /// <summary>
        /// Convert outStream(MemoryStream) to string
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static string MemoryStreamToString(MemoryStream stream)
        {
            string convertString;
            // Reset so the whole content is returned even if the stream was already read.
            stream.Position = 0;
            // Disposing the reader also closes the stream, so the stream cannot be used after this
            // call.
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                convertString = reader.ReadToEnd();
            }
            return convertString;
        }
    }
}
