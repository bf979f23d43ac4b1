/*
 * Holds the mutable state of one monitored target: its identity, gateway status, legacy BTIL
 * settings and the handles the service assigns. Service and clients exchange it as an XML string
 * made by Serialize and read back by Deserialize.
 */
#region Using Directives
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Connect.Interop;
using Connect.Interop.ConnectData;
#endregion

namespace ConnectionMonitor
{
    /// <summary>
    /// Being Serializable lets the binary remoting channel pass AddTarget and UpdateTarget
    /// arguments by value.
    /// </summary>
    [Serializable]
    public class ConnectionMonitorTarget
    {
        public string Name { get; set; }
        public string UniqueId { get; set; }

        // set by service
        public UInt32 TargetHandle { get; set; }

        public bool IsSimTarget { get; set; }

        public ConnectTarget ConnectTarget { get; set; }
        public bool GatewayConnected { get; set; }
        public Connect_TEPStatusEnum TepStatus { get; set; }
        public DateTime TepExpirationDate { get; set; }

        public Connect_GTESStatusEnum GtesStatus { get; set; }
        public DateTime GtesExpirationDate { get; set; }

        public bool LegacyBtilEnabled { get; set; }
        public string LegacyBtilComPort { get; set; }
        public bool LegacyBtilConnected { get; set; }

        // set by service
        public UInt32 LegacyBtilHandle { get; set; }

        #region XML Serialization

        /// <summary>
        /// The serializer is built once for the type and shared by every call.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ConnectionMonitorTarget));

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();

            XmlWriter writer = XmlWriter.Create(sb);
            _serializer.Serialize(writer, this);
            writer.Close();

            return sb.ToString();
        }

        /// <summary>
        /// Assigns a newly deserialized object to the caller's reference. The instance passed in is
        /// not modified.
        /// </summary>
        public static void Deserialize(ref ConnectionMonitorTarget target, string targetInfo)
        {
            System.IO.StringReader sr = new System.IO.StringReader(targetInfo);
            
            XmlReader reader = XmlReader.Create(sr);
            target = (ConnectionMonitorTarget)_serializer.Deserialize(reader);
            reader.Close();
        }

        #endregion
    }
}
