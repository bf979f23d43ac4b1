#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;

using Btil.Interop;
using Connect.Interop;
using Connect.Interop.ConnectData;
using Xunit;
#endregion

namespace ConnectionMonitor.Tests
{
    /// <summary>
    /// One test a job. The stand-ins keep static state and every service keeps polling,
    /// so the tests run one at a time, each with its own target ids and COM ports.
    /// </summary>
    public class ConnectionMonitorServiceTests
    {
        private const String Added = MonitorClient.Added;
        private const String Changed = MonitorClient.Changed;

        #region Host

        [Fact]
        public void Main_PublishesTheServiceOverTcpRemoting()
        {
            Devices.Set(Devices.Gateway("100001", "100001"));

            // Standard input holds one empty line before the entry point runs, so a line read from
            // the console there returns at once instead of blocking the test.
            Console.SetIn(new StringReader(Environment.NewLine));
            typeof(ConnectionMonitorService).Assembly.EntryPoint.Invoke(null, new object[] { new String[0] });

            ConnectionMonitorService remote = (ConnectionMonitorService)Activator.GetObject(
                typeof(ConnectionMonitorService), "tcp://localhost:9998/ConnectionMonitor");
            // A transparent proxy shows the object came through remoting rather than being a local
            // instance, so the calls below cross the TCP channel.
            Assert.True(RemotingServices.IsTransparentProxy(remote));

            // The repository and an Initialize with no known targets reach the hosted service
            // through the proxy; no events are subscribed here, so only GetTargets shows its
            // state.
            remote.TargetRepository = Devices.Repository;
            remote.Initialize(null);

            // GetTargets returns one XML string for each target, and the gateway line set above
            // must show up among them as target 100001.
            Assert.Contains(remote.GetTargets(), xml => MonitorClient.Read(xml).UniqueId == "100001");
        }

        #endregion

        #region Gateway

        [Fact]
        public void NewGatewayTarget_IsConnectedWithItsStatesAndTheNextFreeHandle()
        {
            Devices.Set(Devices.Gateway("200001", "200001", "CONNECT_TEP_STATUS_EXPIRED 2026-03-01 CONNECT_GTES_STATUS_VALID 2028-04-02"));
            MonitorClient client = new MonitorClient(MonitorClient.Known("200098", 7), MonitorClient.Known("200099", 3));

            ConnectionMonitorTarget added = client.WaitFor(Added, t => t.UniqueId == "200001");

            // The new target gets 8, one above the highest known handle 7, not one above the last
            // given handle 3.
            Assert.Equal(8u, added.TargetHandle);
            Assert.Equal("200001", added.Name);
            // Target id and IMEI are equal here, which the test expects to mark a target that is
            // not a sim target; with no repository file it is named by its target id.
            Assert.False(added.IsSimTarget);
            Assert.True(added.GatewayConnected);
            Assert.True(added.ConnectTarget.Connected);
            Assert.Equal(Connect_TEPStatusEnum.CONNECT_TEP_STATUS_EXPIRED, added.TepStatus);
            Assert.Equal(new DateTime(2026, 3, 1), added.TepExpirationDate);
            Assert.Equal(Connect_GTESStatusEnum.CONNECT_GTES_STATUS_VALID, added.GtesStatus);
            Assert.Equal(new DateTime(2028, 4, 2), added.GtesExpirationDate);
        }

        [Fact]
        public void SimTargets_AreNamedFromTheRepositoryElseByTargetId()
        {
            // The repository holds one XML file for each target id, with its TargetName; the name
            // for 300003 equals the name MonitorClient.Known gives to known target 300099.
            File.WriteAllText(Path.Combine(Devices.Repository, "300001.xml"), "<Target><TargetName>Sim Three</TargetName></Target>");
            File.WriteAllText(Path.Combine(Devices.Repository, "300003.xml"), "<Target><TargetName>Known 300099</TargetName></Target>");
            // Each IMEI differs from its target id, so all three are sim targets.
            Devices.Set(Devices.Gateway("300001", "IMEI300001"),
                        Devices.Gateway("300002", "IMEI300002"),
                        Devices.Gateway("300003", "IMEI300003"));
            MonitorClient client = new MonitorClient(MonitorClient.Known("300099", 4));

            // A known target of the repository's name takes over the sim target's id.
            ConnectionMonitorTarget takenOver = client.WaitFor(Changed, t => t.UniqueId == "300003");
            // Handle 4 shows it is the known target 300099 that now carries id 300003, and
            // Assert.Single checks that no sim target of that id is listed beside it.
            Assert.Equal(4u, takenOver.TargetHandle);
            Assert.True(takenOver.GatewayConnected);
            Assert.Single(client.Targets(), t => t.UniqueId == "300003");

            // WaitFor consumes every event it passes, so this wait finds the addition of 300001
            // only if it was raised after the take-over awaited above.
            ConnectionMonitorTarget named = client.WaitFor(Added, t => t.UniqueId == "300001");
            Assert.Equal("Sim Three", named.Name);
            Assert.True(named.IsSimTarget);
            // Its line carries the Valid states, yet the test expects a sim target's TEP status
            // and GTES date to stay at their defaults.
            Assert.Equal(Connect_TEPStatusEnum.CONNECT_TEP_STATUS_UNKNOWN, named.TepStatus);
            Assert.Equal(DateTime.MinValue, named.GtesExpirationDate);

            // With no repository file, 300002 is named by its target id.
            Assert.Equal("300002", client.WaitFor(Added, t => t.UniqueId == "300002").Name);
        }

        [Fact]
        public void KnownTarget_FollowsTheGatewayAndReportsEachChangeOnce()
        {
            // Same id as the known target and an IMEI equal to it, so this line belongs to known
            // target 500001 instead of adding a new one.
            Devices.Set(Devices.Gateway("500001", "500001"));
            MonitorClient client = new MonitorClient(MonitorClient.Known("500001", 1));

            ConnectionMonitorTarget connected = client.WaitFor(Changed, t => t.UniqueId == "500001");
            Assert.True(connected.GatewayConnected);
            Assert.Equal(Connect_TEPStatusEnum.CONNECT_TEP_STATUS_VALID, connected.TepStatus);
            // The GTES date comes from the Devices.Valid states set above.
            Assert.Equal(new DateTime(2027, 2, 28), connected.GtesExpirationDate);

            // Replace turns only CONNECT_TEP_STATUS_VALID into CONNECT_TEP_STATUS_EXPIRED; the
            // GTES field holds GTES_STATUS_VALID, which does not contain the searched text.
            Devices.Set(Devices.Gateway("500001", "500001", Devices.Valid.Replace("TEP_STATUS_VALID", "TEP_STATUS_EXPIRED")));
            ConnectionMonitorTarget expired = client.WaitFor(Changed, t => t.UniqueId == "500001");
            Assert.Equal(Connect_TEPStatusEnum.CONNECT_TEP_STATUS_EXPIRED, expired.TepStatus);

            // A tick in which the known target did not change reports nothing for it.
            Devices.Set(Devices.Gateway("500001", "500001", Devices.Valid.Replace("TEP_STATUS_VALID", "TEP_STATUS_EXPIRED")),
                        Devices.Gateway("500002", "500002"));
            // The addition of 500002 proves a poll ran after the TEP change, and 500001 still has
            // exactly the two change reports seen above, none repeated.
            client.WaitFor(Added, t => t.UniqueId == "500002");
            Assert.Equal(2, client.Events(Changed, "500001").Count);
        }

        [Fact]
        public void Disconnect_KeepsAndResetsAGatewayTargetAndDropsASimTarget()
        {
            // 600001 has its own id as IMEI and 600002 does not, so the first is a gateway target
            // and the second a sim target.
            Devices.Set(Devices.Gateway("600001", "600001"), Devices.Gateway("600002", "IMEI600002"));
            MonitorClient client = new MonitorClient();
            client.WaitFor(Added, t => t.UniqueId == "600002");

            // An empty file means no devices are attached at all.
            Devices.Set();
            ConnectionMonitorTarget disconnected = client.WaitFor(Changed, t => t.UniqueId == "600001");

            // The test expects the gateway target to be kept but reset (no ConnectTarget, unknown
            // statuses, DateTime.MinValue dates), while the sim target is dropped from the list.
            Assert.False(disconnected.GatewayConnected);
            Assert.Null(disconnected.ConnectTarget);
            Assert.Equal(Connect_TEPStatusEnum.CONNECT_TEP_STATUS_UNKNOWN, disconnected.TepStatus);
            Assert.Equal(DateTime.MinValue, disconnected.TepExpirationDate);
            Assert.Equal(Connect_GTESStatusEnum.CONNECT_GTES_STATUS_UNKNOWN, disconnected.GtesStatus);
            Assert.Equal(DateTime.MinValue, disconnected.GtesExpirationDate);

            List<ConnectionMonitorTarget> targets = client.Targets();
            Assert.Contains(targets, t => t.UniqueId == "600001");
            Assert.DoesNotContain(targets, t => t.UniqueId == "600002");
        }

        #endregion

        #region BTIL

        [Fact]
        public void Btil_ConnectsOnlyTheTargetWhoseImeiTheAdapterReports()
        {
            // COM71 reports 700099, which no known target has, while COM72 reports 700002, the id
            // of the known target on that port.
            Devices.Set("btil COM71 700099", "btil COM72 700002");
            MonitorClient client = new MonitorClient(MonitorClient.Known("700001", 1, "COM71"),
                                                     MonitorClient.Known("700002", 2, "COM72"));

            ConnectionMonitorTarget connected = client.WaitFor(Changed, t => t.LegacyBtilConnected);
            Assert.Equal("700002", connected.UniqueId);
            Assert.NotEqual(0u, connected.LegacyBtilHandle);
            // Up to this event, the mismatching IMEI on COM71 has produced no change report for
            // 700001.
            Assert.Empty(client.Events(Changed, "700001"));

            // Without the COM72 line the stub reports no IMEI for that port.
            Devices.Set("btil COM71 700099");
            ConnectionMonitorTarget unplugged = client.WaitFor(Changed, t => t.UniqueId == "700002");
            Assert.False(unplugged.LegacyBtilConnected);
            // A lost adapter leaves the target with handle 0.
            Assert.Equal(0u, unplugged.LegacyBtilHandle);

            // The handles dropped above left both ports free.
            Devices.Set("btil COM71 700001", "btil COM72 700002");
            client.WaitFor(Changed, t => t.UniqueId == "700001" && t.LegacyBtilConnected);
            client.WaitFor(Changed, t => t.UniqueId == "700002" && t.LegacyBtilConnected);
        }

        #endregion

        #region Client calls

        [Fact]
        public void GetTargets_WaitsForTheFirstGatewayScan()
        {
            Devices.Set(Devices.Gateway("800001", "800001"));
            MonitorClient client = new MonitorClient(MonitorClient.Known("800099", 1));

            // Targets is called right after Initialize, with no wait for any event; the test
            // expects the known target and the connected gateway target to be listed already.
            List<ConnectionMonitorTarget> targets = client.Targets();

            Assert.Equal(2, targets.Count);
            Assert.Contains(targets, t => t.UniqueId == "800099");
            Assert.Contains(targets, t => t.UniqueId == "800001" && t.GatewayConnected);
        }

        [Fact]
        public void AddTarget_IsReportedAndListed()
        {
            Devices.Set();
            MonitorClient client = new MonitorClient();

            // AddTarget on a running service raises TargetAdded with the target as given, name
            // included.
            client.Service.AddTarget(MonitorClient.Known("900001", 1));

            Assert.Equal("Known 900001", client.WaitFor(Added, t => t.UniqueId == "900001").Name);
            Assert.Contains(client.Targets(), t => t.UniqueId == "900001");

            // Targets added while the gateway scans thousands of known ones.
            String[] gateway = new String[30];
            // 3000 known targets that share UniqueId 900002, with handles 10 to 3009.
            for (UInt32 i = 0; i < 3000; i++)
            {
                client.Service.AddTarget(MonitorClient.Known("900002", 10 + i));
            }
            for (int i = 0; i < gateway.Length; i++)
            {
                // Concatenation gives the ids 900110 for i = 0 up to 900139 for i = 29.
                gateway[i] = Devices.Gateway("9001" + (10 + i), "9001" + (10 + i));
            }
            Devices.Set(gateway);
            // Until 900139, the last gateway line, is reported or 12 seconds pass, AddTarget keeps
            // being called while the service works through the gateway lines against the thousands
            // of known targets.
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            while (client.Events(Added, "900139").Count == 0 && DateTime.UtcNow < deadline)
            {
                client.Service.AddTarget(MonitorClient.Known("900002", 2));
            }
            // WaitFor has a timeout of its own, so an addition raised in the loop's last moments
            // is still found.
            Assert.True(client.WaitFor(Added, t => t.UniqueId == "900139").GatewayConnected);
        }

        [Fact]
        public void DeleteTarget_RemovesTheTargetOfThatHandleOnly()
        {
            Devices.Set();
            MonitorClient client = new MonitorClient(MonitorClient.Known("100101", 1), MonitorClient.Known("100102", 2));

            // No target holds handle 99, so the list keeps both.
            client.Service.DeleteTarget(99);
            Assert.Equal(2, client.Targets().Count);

            client.Service.DeleteTarget(1);
            // Assert.Single fails unless exactly one target is left, and returns it for the id
            // check.
            Assert.Equal("100102", Assert.Single(client.Targets()).UniqueId);
        }

        [Fact]
        public void UpdateTarget_TakesNameAndBtilSettingsAndDropsTheBtilConnection()
        {
            // Each known target below has its id reported on its own port, so both connect.
            Devices.Set("btil COM111 110001", "btil COM112 110002");
            MonitorClient client = new MonitorClient(MonitorClient.Known("110001", 1, "COM111"),
                                                     MonitorClient.Known("110002", 2, "COM112"));
            client.WaitFor(Changed, t => t.UniqueId == "110001" && t.LegacyBtilConnected);
            client.WaitFor(Changed, t => t.UniqueId == "110002" && t.LegacyBtilConnected);

            // Same id and handle 1, but port COM113, for which the devices file has no line, so
            // the stub hands out no handle there.
            ConnectionMonitorTarget moved = MonitorClient.Known("110001", 1, "COM113");
            moved.Name = "Moved";
            client.Service.UpdateTarget(moved);
            moved = client.WaitFor(Changed, t => t.UniqueId == "110001");
            Assert.Equal("Moved", moved.Name);
            Assert.Equal("COM113", moved.LegacyBtilComPort);
            // The test expects the update to drop the BTIL connection and its handle.
            Assert.False(moved.LegacyBtilConnected);
            Assert.Equal(0u, moved.LegacyBtilHandle);

            // Known without a port gives LegacyBtilEnabled false and no port.
            ConnectionMonitorTarget disabled = MonitorClient.Known("110002", 2);
            client.Service.UpdateTarget(disabled);
            disabled = client.WaitFor(Changed, t => t.UniqueId == "110002");
            Assert.False(disabled.LegacyBtilEnabled);
            Assert.False(disabled.LegacyBtilConnected);
            Assert.Equal(0u, disabled.LegacyBtilHandle);

            // An unknown handle changes nothing and reports nothing.
            String[] before = client.Service.GetTargets();
            // Neither id 110003 nor handle 99 belongs to any target.
            client.Service.UpdateTarget(MonitorClient.Known("110003", 99));
            // Assert.Equal compares the two string arrays element by element, so a change to any
            // target's XML fails it.
            Assert.Equal(before, client.Service.GetTargets());
        }

        [Fact]
        public void Shutdown_ReleasesBtilHandlesAndClosesTheDeviceLibraries()
        {
            // The gateway line and COM121 belong to the service under test; COM122 is attached but
            // opened by no one, for the checks after Shutdown.
            Devices.Set(Devices.Gateway("120001", "120001"), "btil COM121 120001", "btil COM122 120002");
            MonitorClient client = new MonitorClient(MonitorClient.Known("120001", 1, "COM121"));
            UInt32 handle = client.WaitFor(Changed, t => t.LegacyBtilConnected).LegacyBtilHandle;

            client.Service.Shutdown();

            // The stub gives null once the handle no longer maps to an open port.
            Assert.Null(BtilManager.GetImei(handle));
            // COM122 is attached and held by no handle, so in the stub a 0 here comes only from
            // the BTIL manager no longer being initialized.
            Assert.Equal(0u, BtilManager.GetBtilHandle("120002", false, "COM122"));
            // The stub gateway lists nothing unless it is initialized, though a gateway line is
            // still in the file.
            Assert.Empty(ConnectManager.ListTargets(true, true));

            // It polls no more: a new service's first BTIL tick comes after two gateway ticks.
            Devices.Set("btil COM122 120002");
            // The file now lacks the gateway line of 120001, so a service still polling would find
            // that target gone.
            MonitorClient next = new MonitorClient(MonitorClient.Known("120002", 1, "COM122"));
            next.WaitFor(Changed, t => t.LegacyBtilConnected);
            // In the disconnect test a missing gateway line gives a change report with
            // GatewayConnected false, so no such report for 120001 shows the old service stopped
            // polling.
            Assert.DoesNotContain(client.Events(Changed, "120001"), t => !t.GatewayConnected);
        }

        #endregion

        #region XML

        [Fact]
        public void Serialize_ThenDeserialize_GivesBackTheSameTarget()
        {
            // Every serializable member is set away from its default, a nested ConnectTarget
            // included, so a member the XML drops or misreads alters the second serialization.
            ConnectionMonitorTarget target = MonitorClient.Known("130001", 5, "COM131");
            target.IsSimTarget = true;
            target.GatewayConnected = true;
            target.TepStatus = Connect_TEPStatusEnum.CONNECT_TEP_STATUS_VALID;
            target.TepExpirationDate = new DateTime(2027, 5, 6);
            target.GtesStatus = Connect_GTESStatusEnum.CONNECT_GTES_STATUS_EXPIRED;
            target.GtesExpirationDate = new DateTime(2025, 7, 8);
            target.LegacyBtilConnected = true;
            target.LegacyBtilHandle = 9;
            target.ConnectTarget = new ConnectTarget();
            target.ConnectTarget.TargetId = "130001";
            target.ConnectTarget.IMEI = "IMEI130001";

            ConnectionMonitorTarget copy = MonitorClient.Read(target.Serialize());

            // Comparing the two serializations checks every member at once, and the two asserts
            // after it spot-check a nested value and a date.
            Assert.Equal(target.Serialize(), copy.Serialize());
            Assert.Equal("IMEI130001", copy.ConnectTarget.IMEI);
            Assert.Equal(new DateTime(2025, 7, 8), copy.GtesExpirationDate);
        }

        #endregion
    }
}
