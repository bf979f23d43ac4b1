// Stand-in for the device gateway library (Connect.Interop), which can't be had here.
// The gateway's targets are the "gateway" lines of the devices file (see README).
#region Using Directives
using System;
using System.Collections.Generic;
using System.Globalization;

using Connect.Interop.ConnectData;
using Stubs;
#endregion

namespace Connect.Interop.ConnectData
{
    public enum Connect_TEPStatusEnum
    {
        CONNECT_TEP_STATUS_UNKNOWN,
        CONNECT_TEP_STATUS_VALID,
        CONNECT_TEP_STATUS_EXPIRED
    }

    public enum Connect_GTESStatusEnum
    {
        CONNECT_GTES_STATUS_UNKNOWN,
        CONNECT_GTES_STATUS_VALID,
        CONNECT_GTES_STATUS_EXPIRED
    }

    public struct Connect_TEPStatus
    {
        public Connect_TEPStatusEnum state;
    }

    public struct Connect_GTESStatus
    {
        public Connect_GTESStatusEnum state;
    }
}

namespace Connect.Interop
{
    public static class ConnectManager
    {
        private static bool _initialized;

        public static void Initialize()
        {
            _initialized = true;
        }

        public static void Dispose()
        {
            _initialized = false;
        }

        public static ConnectTarget[] ListTargets(bool arg1, bool arg2)
        {
            List<ConnectTarget> targets = new List<ConnectTarget>();

            if (_initialized)
            {
                foreach (String[] fields in StubDevices.Read("gateway"))
                {
                    ConnectTarget target = new ConnectTarget();
                    target.TargetId = fields[1];
                    target.IMEI = fields[2];
                    targets.Add(target);
                }
            }

            return targets.ToArray();
        }
    }

    /// <summary>
    /// A handle on one gateway device: the status members read its current line.
    /// </summary>
    [Serializable]
    public class ConnectTarget
    {
        public String TargetId { get; set; }
        public String IMEI { get; set; }
        public bool Connected { get; set; }

        public void Connect()
        {
            Connected = true;
        }

        public void Disconnect()
        {
            Connected = false;
        }

        public Connect_TEPStatus TepStatus
        {
            get
            {
                Connect_TEPStatus status = new Connect_TEPStatus();
                String[] fields = ReadDevice();
                if (fields != null)
                {
                    status.state = (Connect_TEPStatusEnum)Enum.Parse(typeof(Connect_TEPStatusEnum), fields[3]);
                }
                return status;
            }
        }

        public DateTime TepExpireDate
        {
            get { return ReadDate(4); }
        }

        public Connect_GTESStatus GtesStatus
        {
            get
            {
                Connect_GTESStatus status = new Connect_GTESStatus();
                String[] fields = ReadDevice();
                if (fields != null)
                {
                    status.state = (Connect_GTESStatusEnum)Enum.Parse(typeof(Connect_GTESStatusEnum), fields[5]);
                }
                return status;
            }
        }

        public DateTime GtesExpireDate
        {
            get { return ReadDate(6); }
        }

        private DateTime ReadDate(int field)
        {
            String[] fields = ReadDevice();
            if (fields == null)
            {
                return DateTime.MinValue;
            }
            return DateTime.ParseExact(fields[field], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private String[] ReadDevice()
        {
            foreach (String[] fields in StubDevices.Read("gateway"))
            {
                if (fields[1] == TargetId)
                {
                    return fields;
                }
            }
            return null;
        }
    }
}
