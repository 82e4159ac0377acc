/*
 * Static helpers for the XML message protocol: converting an XmlDocument to and from UTF-8 bytes,
 * building ack or error tapiaction documents, testing the root name attribute for ack or quit,
 * packing integers into big-endian bytes and back, and hex-encoding an MD5 hash.
 */
using CrmTapiManager.Properties;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace CrmTapiManager
{
    public class Tools
    {
        public static byte[] XMLtoByteArray(XmlDocument xmldoc, int bufferSize)
        {
            return new UTF8Encoding().GetBytes(xmldoc.OuterXml);
        }

        public static XmlDocument ByteArraytoXML(byte[] input)
        {
            // Trailing NUL bytes are stripped so that a zero-padded receive buffer still parses; a
            // NUL before the end would make LoadXml throw.
            string xml = new UTF8Encoding().GetString(input).TrimEnd('\0');
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);

            return xmldoc;
        }

        /// <summary>
        /// "ACK" gives &lt;tapiaction name='ack'&gt;; any other text becomes the message of an
        /// error action. The text is escaped before it is inserted, so characters like '&lt;' or
        /// '&amp;' are kept as message text.
        /// </summary>
        public static XmlDocument Command(string befehl)
        {
            XmlDocument xmldoc = new XmlDocument();
            string xml = "<tapiaction name='";
            if (befehl == "ACK")
                xml += "ack'></tapiaction>";
            else
                xml = xml + "error'><message>" + System.Security.SecurityElement.Escape(befehl) + "</message></tapiaction>";
            xmldoc.LoadXml(xml);

            return xmldoc;
        }

        /// <summary>
        /// The root element must carry a name attribute; without it, Attributes["name"] is null and
        /// .Value throws. The match is case-sensitive, so "ACK" is not an ack.
        /// </summary>
        public static bool IsACK(XmlDocument input)
        {
            //Check the XML for Syntax-Command <tapiaction name="ack /> 
            if (input.DocumentElement.Attributes["name"].Value == "ack")
                return true;
            else
                return false;
        }

        public static bool IsQuit(XmlDocument input)
        {
            //Check the XML for Syntax-Command <tapiaction name="quit" /> 
            if (input.DocumentElement.Attributes["name"].Value == "quit")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Keeps only the low 16 bits, high byte first. For example, 4660 (0x1234) gives {0x12,
        /// 0x34}, and 70000 (0x11170) gives {0x11, 0x70}, dropping the leading 1.
        /// </summary>
        public static byte[] IntToByte2(long wert)
        {
            byte[] l = new byte[2];
            for (int i = 2; i > 0; i--)
            {
                l[i - 1] = (byte)wert;
                wert >>= 8;
            }
            return l;
        }

        /// <summary>
        /// Reads up to four bytes big-endian, the reverse of IntToByte2: {0x12, 0x34} gives 4660.
        /// Longer arrays return 0, an empty array throws at bytes[0], and four bytes whose top bit
        /// is set give a negative int.
        /// </summary>
        public static int ByteToInt(byte[] bytes)
        {
            int z = 0;
            if (bytes.Length <= 4)
            {
                z |= bytes[0];

                for (int i = 1; i < bytes.Length; i++)
                {
                    z = z << 8 | bytes[i];
                }
            }
            return z;
        }

        /// <summary>
        /// Text is encoded with Encoding.Default, so the same string can hash differently where the
        /// default code page differs. The result is 32 uppercase hex characters.
        /// </summary>
        public static string ToMd5(string inputStr)
        {
            byte[] md5Data = MD5.Create().ComputeHash(System.Text.Encoding.Default.GetBytes(inputStr));
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < md5Data.Length; i++)
            {
                sb.Append(md5Data[i].ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
