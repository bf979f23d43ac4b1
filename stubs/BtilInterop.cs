// Stand-in for the legacy BTIL adapter library (Btil.Interop), which can't be had here.
// The adapters are the "btil <COM port> <IMEI>" lines of the devices file (see README).
#region Using Directives
using System;
using System.Collections.Generic;

using Stubs;
#endregion

namespace Btil.Interop
{
    public static class BtilManager
    {
        private static readonly object _lock = new object();
        private static bool _initialized;
        private static uint _lastHandle;
        private static Dictionary<uint, String> _openPorts = new Dictionary<uint, String>();

        public static void Initialize()
        {
            lock (_lock)
            {
                _initialized = true;
            }
        }

        public static void Dispose()
        {
            lock (_lock)
            {
                _openPorts.Clear();
                _initialized = false;
            }
        }

        /// <summary>
        /// Opens the adapter on comPort: a new handle, or 0 when nothing is attached
        /// there or another handle holds that port.
        /// </summary>
        public static uint GetBtilHandle(String uniqueId, bool isSimTarget, String comPort)
        {
            lock (_lock)
            {
                if (!_initialized || _openPorts.ContainsValue(comPort) || ReadImei(comPort) == null)
                {
                    return 0;
                }

                _lastHandle++;
                _openPorts[_lastHandle] = comPort;
                return _lastHandle;
            }
        }

        /// <summary>
        /// The IMEI that the device on the handle's port reports now, null when it is gone.
        /// </summary>
        public static String GetImei(uint handle)
        {
            lock (_lock)
            {
                String comPort;
                if (!_openPorts.TryGetValue(handle, out comPort))
                {
                    return null;
                }
                return ReadImei(comPort);
            }
        }

        public static void ReleaseBtilHandle(uint handle)
        {
            lock (_lock)
            {
                _openPorts.Remove(handle);
            }
        }

        private static String ReadImei(String comPort)
        {
            foreach (String[] fields in StubDevices.Read("btil"))
            {
                if (fields[1] == comPort)
                {
                    return fields[2];
                }
            }
            return null;
        }
    }
}
