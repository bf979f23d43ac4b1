#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using ConnectionMonitor;
using Xunit;
#endregion

namespace ConnectionMonitor.Tests
{
    /// <summary>
    /// The devices file of the stand-ins, one per test process, and the target repository.
    /// </summary>
    internal static class Devices
    {
        /// <summary>
        /// Default states of a gateway line: both statuses valid, each with its expiry date.
        /// </summary>
        public const String Valid = "CONNECT_TEP_STATUS_VALID 2027-01-31 CONNECT_GTES_STATUS_VALID 2027-02-28";

        /// <summary>
        /// The "N" format writes the GUID as 32 hex digits without dashes, so each process gets a
        /// directory of its own.
        /// </summary>
        public static readonly String Repository = Path.Combine(Path.GetTempPath(), "ConnectionMonitor.Tests." + Guid.NewGuid().ToString("N"));

        private static readonly String _path = Path.Combine(Repository, "devices.txt");

        /// <summary>
        /// Runs before the first use of any Devices member, so the directory exists and
        /// STUB_DEVICES points into it before a line is written or a service reads the repository.
        /// </summary>
        static Devices()
        {
            Directory.CreateDirectory(Repository);
            Environment.SetEnvironmentVariable("STUB_DEVICES", _path);
        }

        public static String Gateway(String targetId, String imei, String states = Valid)
        {
            return "gateway " + targetId + " " + imei + " " + states;
        }

        /// <summary>
        /// Replaces the attached devices at once, as the stand-ins read the file on every call.
        /// </summary>
        public static void Set(params String[] lines)
        {
            String next = _path + ".next";
            File.WriteAllLines(next, lines);
            if (File.Exists(_path))
            {
                // File.Replace needs an existing destination, and the null argument keeps no
                // backup.
                File.Replace(next, _path, null);
            }
            else
            {
                // The first Set has no file to replace, so the side file is renamed into place.
                File.Move(next, _path);
            }
        }
    }

    /// <summary>
    /// A client of one service: subscribes its events, then initializes it.
    /// </summary>
    internal class MonitorClient
    {
        public const String Added = "TargetAdded";
        public const String Changed = "TargetStatusChanged";

        // Services keep polling after their test; keep them from being finalized mid-run.
        private static readonly List<ConnectionMonitorService> _services = new List<ConnectionMonitorService>();

        /// <summary>
        /// Each event with its deserialized target, in arrival order; handlers may add to it while
        /// a test reads it, so every access locks the list itself, which WaitFor also uses as its
        /// monitor.
        /// </summary>
        private readonly List<KeyValuePair<String, ConnectionMonitorTarget>> _events = new List<KeyValuePair<String, ConnectionMonitorTarget>>();
        /// <summary>
        /// Index of the first event WaitFor has not yet looked at; Events ignores it.
        /// </summary>
        private int _next;

        public ConnectionMonitorService Service { get; private set; }

        /// <summary>
        /// Called with no arguments, knownTargets is an empty array, not null.
        /// </summary>
        public MonitorClient(params ConnectionMonitorTarget[] knownTargets)
        {
            Service = new ConnectionMonitorService();
            _services.Add(Service);

            Service.TargetRepository = Devices.Repository;
            // The handlers are attached before Initialize so that events raised while initializing
            // are recorded too.
            Service.TargetAdded += delegate(String xml) { Record(Added, xml); };
            Service.TargetStatusChanged += delegate(String xml) { Record(Changed, xml); };
            Service.Initialize(knownTargets);
        }

        public static ConnectionMonitorTarget Read(String xml)
        {
            ConnectionMonitorTarget target = null;
            // Deserialize fills the target through the ref argument, which starts as null.
            ConnectionMonitorTarget.Deserialize(ref target, xml);
            return target;
        }

        public static ConnectionMonitorTarget Known(String uniqueId, UInt32 handle, String btilComPort = null)
        {
            ConnectionMonitorTarget target = new ConnectionMonitorTarget();
            // The name "Known " plus the id is what the repository test writes as a TargetName and
            // what the AddTarget test expects back.
            target.Name = "Known " + uniqueId;
            target.UniqueId = uniqueId;
            target.TargetHandle = handle;
            // BTIL is enabled exactly when a COM port is given.
            target.LegacyBtilEnabled = btilComPort != null;
            target.LegacyBtilComPort = btilComPort;
            return target;
        }

        public List<ConnectionMonitorTarget> Targets()
        {
            List<ConnectionMonitorTarget> targets = new List<ConnectionMonitorTarget>();
            foreach (String xml in Service.GetTargets())
            {
                targets.Add(Read(xml));
            }
            return targets;
        }

        /// <summary>
        /// Every event of that kind for that target so far.
        /// </summary>
        public List<ConnectionMonitorTarget> Events(String kind, String uniqueId)
        {
            List<ConnectionMonitorTarget> events = new List<ConnectionMonitorTarget>();
            lock (_events)
            {
                foreach (KeyValuePair<String, ConnectionMonitorTarget> e in _events)
                {
                    if (e.Key == kind && e.Value.UniqueId == uniqueId)
                    {
                        events.Add(e.Value);
                    }
                }
            }
            return events;
        }

        /// <summary>
        /// The next event of that kind, after the last one waited for, that matches.
        /// </summary>
        public ConnectionMonitorTarget WaitFor(String kind, Predicate<ConnectionMonitorTarget> match, int timeoutMs = 12000)
        {
            // Every event passed over, matching or not, is consumed: _next only moves forward, so
            // waits must come in the order their events are raised, and a later wait never sees an
            // event an earlier one skipped.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_events)
            {
                while (true)
                {
                    for (; _next < _events.Count; _next++)
                    {
                        if (_events[_next].Key == kind && match(_events[_next].Value))
                        {
                            // Post-increment returns this event and moves the cursor past it, so
                            // the same event is not returned twice.
                            return _events[_next++].Value;
                        }
                    }

                    // The remaining time is recomputed after each wake: with 12000 ms allowed and
                    // 11500 ms gone, it waits at most 500 ms more, and at zero or below it fails
                    // at once without waiting.
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    // Monitor.Wait releases the lock so Record can add an event, and returns false
                    // on timeout, which fails the assert with the message.
                    Assert.True(left > 0 && Monitor.Wait(_events, left), "no matching " + kind + " in " + timeoutMs + " ms");
                }
            }
        }

        private void Record(String kind, String xml)
        {
            lock (_events)
            {
                _events.Add(new KeyValuePair<String, ConnectionMonitorTarget>(kind, Read(xml)));
                // PulseAll wakes every waiting WaitFor, and each one rescans from its cursor.
                Monitor.PulseAll(_events);
            }
        }
    }
}
