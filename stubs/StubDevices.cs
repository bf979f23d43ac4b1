// Stand-in: not part of the device libraries. Reads the devices file that the
// Connect.Interop and Btil.Interop stand-ins share (see README).
#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
#endregion

namespace Stubs
{
    /// <summary>
    /// The devices attached now: one line a device in the file named by STUB_DEVICES,
    /// read again on every call.
    /// </summary>
    internal static class StubDevices
    {
        public static List<String[]> Read(String kind)
        {
            List<String[]> devices = new List<String[]>();

            String path = Environment.GetEnvironmentVariable("STUB_DEVICES");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return devices;
            }

            foreach (String line in File.ReadAllLines(path))
            {
                String[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 0 && fields[0] == kind)
                {
                    devices.Add(fields);
                }
            }

            return devices;
        }
    }
}
