/*
 * Polls two managers on one-shot timers and keeps a shared list of monitored targets that remoting
 * clients read and edit. Initialize seeds the list and starts a gateway poll at once and a BTIL
 * poll 5000 ms later. Each tick runs UpdateAllTargetsStatus and only then re-arms its own timer,
 * so the next tick of that timer is scheduled after the previous one has finished. Inside the lock
 * on _knownTargets, the gateway pass reconciles ConnectManager's target list with the known
 * targets, and the BTIL pass acquires or releases handles. The changes are collected and raised
 * through the two delegates as XML strings once the lock is released. The public methods take the
 * same lock, and Uninitialize stops the timers before it disposes the managers.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Xml;

using Connect.Interop;
using Connect.Interop.ConnectData;

using Btil.Interop;
#endregion

namespace ConnectionMonitor
{
    /// <summary>
    /// Receives one target as produced by ConnectionMonitorTarget.Serialize; it is raised after a
    /// poll or UpdateTarget has handled that target.
    /// </summary>
    public delegate void TargetStatusChangedDelegate(String updatedTargetInfo);
    /// <summary>
    /// Receives one serialized target; it is raised when a gateway poll finds an unknown target or
    /// when a client calls AddTarget.
    /// </summary>
    public delegate void TargetAddedDelegate(String newTargetInfo);

    /// <summary>
    /// This class is the remoteable service.
    /// </summary>
    public class ConnectionMonitorService : MarshalByRefObject
    {
        #region Members

        /// <summary>
        /// Program registers the remoting TCP channel on this port.
        /// </summary>
        public const int TcpPort = 9998;

        /// <summary>
        /// Clients subscribe through these public fields. They are invoked from timer threads and
        /// from client calls, always outside the list lock.
        /// </summary>
        public TargetStatusChangedDelegate TargetStatusChanged;
        public TargetAddedDelegate TargetAdded;

        /// <summary>
        /// This list is also the lock object. Every read or write from the timer ticks and the
        /// remoting calls goes through it, and so does every re-arm or teardown of the two timer
        /// fields.
        /// </summary>
        List<ConnectionMonitorTarget> _knownTargets = new List<ConnectionMonitorTarget>();

        /// <summary>
        /// Each timer has period Infinite, so it fires once per Change call. Uninitialize sets the
        /// fields to null so that ticks stop rescheduling.
        /// </summary>
        private System.Threading.Timer _gatewayStatusUpdater;
        private System.Threading.Timer _btilStatusUpdater;

        /// <summary>
        /// This flag is set after the first poll completes. It is volatile so that the spin loop in
        /// GetTargets, running on another thread, sees the write.
        /// </summary>
        private volatile bool _targetsScanned;

        #endregion

        #region Properties

        /// <summary>
        /// This is the folder searched for &lt;TargetId&gt;.xml files that name sim targets.
        /// Path.Combine throws ArgumentNullException if it is still null when the first sim target
        /// is seen.
        /// </summary>
        public string TargetRepository { get; set; }

        #endregion

        #region Initialization

        /// <summary>
        /// Replaces the known list with the given targets; null or an empty array leaves the list
        /// empty. It then creates both timers stopped and starts them: the gateway pass runs at
        /// once and the first BTIL pass runs after 5000 ms.
        /// </summary>
        public void Initialize(ConnectionMonitorTarget[] knownTargets)
        {
            // Trigger initialization of managers; thier Initialize() methods are internally handling
            // multiple calls.
            ConnectManager.Initialize();
            BtilManager.Initialize();

            lock (_knownTargets)
            {
                // Clearing first means a repeated call does not keep targets from the previous
                // call.
                _knownTargets.Clear();

                if (knownTargets != null && knownTargets.Length > 0)
                {
                    _knownTargets.AddRange(knownTargets);
                }
            }

            // The ticks reschedule through these fields: set them before the timers start.
            _gatewayStatusUpdater = new Timer(GatewayTimerTick,
                                              null,
                                              Timeout.Infinite,
                                              Timeout.Infinite);

            _btilStatusUpdater = new Timer(BtilTimerTick,
                                           null,
                                           Timeout.Infinite,
                                           Timeout.Infinite);

            _gatewayStatusUpdater.Change(0, Timeout.Infinite); // start immediately
            // The first BTIL pass is due 5000 ms after start. After that, each pass is due 5000 ms
            // after the previous one ends.
            _btilStatusUpdater.Change(5000, Timeout.Infinite);
        }

        /// <summary>
        /// Return null so the object's lifetime is controlled externally
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // A null lease means remoting never expires this singleton, so every client keeps
            // reaching the same instance and its list.
            return null;
        }

        ~ConnectionMonitorService()
        {
            // Runs the same teardown as Shutdown. Timer fields already set to null by an earlier
            // call are skipped.
            Uninitialize();
        }

        #endregion

        #region Status check timer ticks

        private void GatewayTimerTick(object state)
        {
            // The re-arm comes after the update, so the gap between gateway passes is 2000 ms
            // measured from the end of each pass.
            UpdateAllTargetsStatus(false);

            lock (_knownTargets)
            {
                // null once Uninitialize has disposed it
                if (_gatewayStatusUpdater != null)
                {
                    // The null check and Change run under the lock, so Uninitialize cannot dispose
                    // the timer between the check and the call.
                    _gatewayStatusUpdater.Change(2000, Timeout.Infinite);
                }
            }
        }

        private void BtilTimerTick(object state)
        {
            // This follows the same pattern as the gateway tick, with 5000 ms between the end of
            // one BTIL pass and the start of the next.
            UpdateAllTargetsStatus(true);

            lock (_knownTargets)
            {
                // null once Uninitialize has disposed it
                if (_btilStatusUpdater != null)
                {
                    _btilStatusUpdater.Change(5000, Timeout.Infinite);
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs one gateway or BTIL pass under the lock and collects changed and newly found
        /// targets into local lists. It then raises one event per target outside the lock and marks
        /// the first scan as done.
        /// </summary>
        private void UpdateAllTargetsStatus(bool updateBtil)
        {
            List<ConnectionMonitorTarget> updatedTargets = new List<ConnectionMonitorTarget>();
            List<ConnectionMonitorTarget> newTargets = new List<ConnectionMonitorTarget>();

            // The client's calls change _knownTargets from other threads.
            lock (_knownTargets)
            {
                if (!updateBtil)
                {
                    UpdateGatewayStatus(updatedTargets, newTargets);
                }
                else
                {
                    UpdateBtilStatus(updatedTargets, newTargets);
                }
            }

            // Raising events after the lock is released means a handler that calls back into the
            // service does not wait on the lock this thread holds.
            if (TargetStatusChanged != null)
            {
                foreach (ConnectionMonitorTarget target in updatedTargets)
                {
                    TargetStatusChanged(target.Serialize());
                }
            }
            updatedTargets.Clear();

            if (TargetAdded != null)
            {
                foreach (ConnectionMonitorTarget target in newTargets)
                {
                    TargetAdded(target.Serialize());
                }
            }
            newTargets.Clear();

            // This is set after the first pass of either kind, even one that found no targets.
            // That releases any GetTargets call spinning on the flag.
            if (!_targetsScanned)
            {
                _targetsScanned = true;
            }
        }

        /// <summary>
        /// Reconciles ConnectManager.ListTargets with _knownTargets. First it refreshes targets
        /// matched by UniqueId. Then it attaches or creates entries for unmatched gateway targets.
        /// Last it handles known targets that are missing from the list. The caller holds the lock.
        /// </summary>
        private void UpdateGatewayStatus(List<ConnectionMonitorTarget> updatedTargets, List<ConnectionMonitorTarget> newTargets)
        {
            ConnectTarget[] connectTargets = ConnectManager.ListTargets(true, true);

            foreach (ConnectTarget ct in connectTargets)
            {
                bool targetKnown = false;

                foreach (ConnectionMonitorTarget knownTarget in _knownTargets)
                {
                    // Matching compares UniqueId with TargetId. The first match is used, and break
                    // ends the search.
                    if (knownTarget.UniqueId == ct.TargetId)
                    {
                        targetKnown = true;
                        bool changed = false;

                        // A target seeded by Initialize or AddTarget, or one whose connection was
                        // cleared on disconnect, gets the reported ConnectTarget here.
                        if (knownTarget.ConnectTarget == null)
                        {
                            knownTarget.ConnectTarget = ct;
                        }

                        // Connect is retried on every pass while the ConnectTarget reports that it
                        // is not connected.
                        if (!knownTarget.ConnectTarget.Connected)
                        {
                            knownTarget.ConnectTarget.Connect();
                        }

                        // changed gathers all differences, so a target is reported once per pass.
                        // For example, a reconnect that also brings a new TEP status produces one
                        // update.
                        if (!knownTarget.GatewayConnected)
                        {
                            knownTarget.GatewayConnected = true;
                            changed = true;
                        }

                        Connect_TEPStatusEnum tepStatus = knownTarget.ConnectTarget.TepStatus.state;
                        if (knownTarget.TepStatus != tepStatus)
                        {
                            knownTarget.TepStatus = tepStatus;
                            changed = true;
                        }

                        DateTime tepExpirationDate = knownTarget.ConnectTarget.TepExpireDate;
                        if (knownTarget.TepExpirationDate != tepExpirationDate)
                        {
                            knownTarget.TepExpirationDate = tepExpirationDate;
                            changed = true;
                        }

                        Connect_GTESStatusEnum gtesStatus = knownTarget.ConnectTarget.GtesStatus.state;
                        if (knownTarget.GtesStatus != gtesStatus)
                        {
                            knownTarget.GtesStatus = gtesStatus;
                            changed = true;
                        }

                        DateTime gtesExpirationDate = knownTarget.ConnectTarget.GtesExpireDate;
                        if (knownTarget.GtesExpirationDate != gtesExpirationDate)
                        {
                            knownTarget.GtesExpirationDate = gtesExpirationDate;
                            changed = true;
                        }

                        if (changed)
                        {
                            updatedTargets.Add(knownTarget);
                        }

                        break;
                    }
                }

                if (!targetKnown)
                {
                    bool matchedByName = false;
                    string simTargetName = string.Empty;

                    // A target whose IMEI differs from its TargetId is treated as a sim target.
                    // The same test sets IsSimTarget further down.
                    if (ct.IMEI != ct.TargetId)
                    {
                        // A sim target: look up its name in the target repository
                        // and attach it to a known target of the same name.
                        string targetFile = Path.Combine(TargetRepository, ct.TargetId + ".xml");
                        if (File.Exists(targetFile))
                        {
                            XmlDocument document = new XmlDocument();
                            // With no resolver set, Load does not fetch external DTDs or entities
                            // referenced by the file.
                            document.XmlResolver = null;
                            document.Load(targetFile);
                            // Only the first TargetName element is used. A missing file or element
                            // leaves simTargetName empty.
                            XmlNodeList nameNodes = document.GetElementsByTagName("TargetName");
                            if (nameNodes.Count > 0)
                            {
                                simTargetName = nameNodes[0].InnerText;
                            }
                        }

                        // There is no break here, so every known target with that name is re-keyed
                        // to this TargetId. It is not connected here; because UniqueId now equals
                        // TargetId, the matched branch above calls Connect on the next pass.
                        foreach (ConnectionMonitorTarget knownTarget in _knownTargets)
                        {
                            if (knownTarget.Name == simTargetName)
                            {
                                knownTarget.UniqueId = ct.TargetId;
                                knownTarget.ConnectTarget = ct;
                                knownTarget.GatewayConnected = true;
                                updatedTargets.Add(knownTarget);
                                matchedByName = true;
                            }
                        }
                    }

                    if (!matchedByName)
                    {
                        ConnectionMonitorTarget newTarget = new ConnectionMonitorTarget();

                        newTarget.ConnectTarget = ct;
                        // A new target is connected as soon as it is seen.
                        newTarget.ConnectTarget.Connect();
                        newTarget.GatewayConnected = true;
                        newTarget.IsSimTarget = ct.IMEI != ct.TargetId;

                        if (newTarget.IsSimTarget)
                        {
                            // Use the name from the target repository if there is one.
                            // Otherwise the name can only be determined while the sim target
                            // executor process is still running, by extracting it from
                            // the target dll's path.
                            if (!string.IsNullOrEmpty(simTargetName))
                            {
                                newTarget.Name = simTargetName;
                            }
                            else
                            {
                                // TargetId is the fallback name. It stays if no matching process
                                // or target.dll module is found.
                                newTarget.Name = ct.TargetId;

                                Process[] processes = Process.GetProcessesByName("SimTargetExecutor");
                                foreach (Process process in processes)
                                {
                                    // For a sim target, TargetId is compared with a process id, so
                                    // it must parse as an integer. For example, TargetId "4312"
                                    // matches the process with Id 4312, and a module at
                                    // ...\Foo\target.dll names the target "Foo".
                                    if (int.Parse(ct.TargetId) == process.Id)
                                    {
                                        foreach (ProcessModule module in process.Modules)
                                        {
                                            // ToLower makes the check case-insensitive, and
                                            // Contains matches any path that includes the text.
                                            if (module.FileName.ToLower().Contains("target.dll"))
                                            {
                                                newTarget.Name = Directory.GetParent(module.FileName).Name;
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            newTarget.Name = ct.TargetId;
                        }

                        // The new handle is one more than the highest handle in use (see
                        // GetNewTargetHandle).
                        newTarget.TargetHandle = GetNewTargetHandle();
                        newTarget.UniqueId = ct.TargetId;
                        // Status fields are copied only for gateway targets; sim targets keep the
                        // default values.
                        if (!newTarget.IsSimTarget)
                        {
                            newTarget.TepStatus = ct.TepStatus.state;
                            newTarget.TepExpirationDate = ct.TepExpireDate;
                            newTarget.GtesStatus = ct.GtesStatus.state;
                            newTarget.GtesExpirationDate = ct.GtesExpireDate;
                        }

                        // Adding the target at once means a later entry with the same TargetId in
                        // this pass is treated as known.
                        _knownTargets.Add(newTarget);
                        newTargets.Add(newTarget);
                    }
                }
            }

            // Start detecting disconnections
            List<ConnectionMonitorTarget> knownTargetsToRemove = new List<ConnectionMonitorTarget>();

            // Each known target absent from connectTargets is either dropped (sim target) or
            // marked disconnected (gateway target).
            foreach (ConnectionMonitorTarget knownTarget in _knownTargets)
            {
                // check if target is missing from updated status:
                bool foundTargetInNewStatus = false;

                foreach (ConnectTarget ct in connectTargets)
                {
                    if (ct.TargetId == knownTarget.UniqueId)
                    {
                        foundTargetInNewStatus = true;
                        break;
                    }
                }

                // Was connected but not reported connected this time:
                if (!foundTargetInNewStatus)
                {
                    // If this is a sim target:
                    // Just remove it, because we do not know the Gateway has been notified
                    // that this sim target is gone.
                    if (knownTarget.IsSimTarget)
                    {
                        // Removal is queued, not done here, because removing from _knownTargets
                        // inside this foreach would throw InvalidOperationException.
                        if (knownTarget.ConnectTarget != null)
                        {
                            knownTarget.ConnectTarget.Disconnect();
                        }
                        knownTargetsToRemove.Add(knownTarget);
                    }
                    // If this is a gateway target, we KNOW the gateway knows the target has
                    // been disconnected, so we only need to update the connection status.
                    else if (knownTarget.GatewayConnected)
                    {
                        // Only targets that were connected reach this branch, so an
                        // already-disconnected gateway target is not reported again on every pass.
                        knownTarget.GatewayConnected = false;
                        if (knownTarget.ConnectTarget != null)
                        {
                            knownTarget.ConnectTarget.Disconnect();
                            // Clearing ConnectTarget lets the refresh branch attach a new one when
                            // the target reappears.
                            knownTarget.ConnectTarget = null;
                        }
                        // Status fields are reset to unknown and MinValue so that clients do not
                        // see stale values from before the disconnect.
                        knownTarget.TepStatus = Connect_TEPStatusEnum.CONNECT_TEP_STATUS_UNKNOWN;
                        knownTarget.TepExpirationDate = DateTime.MinValue;
                        knownTarget.GtesStatus = Connect_GTESStatusEnum.CONNECT_GTES_STATUS_UNKNOWN;
                        knownTarget.GtesExpirationDate = DateTime.MinValue;

                        updatedTargets.Add(knownTarget);
                    }
                }
            }

            // Remove disconnected sim targets:
            foreach (ConnectionMonitorTarget targetToRemove in knownTargetsToRemove)
            {
                // Removed sim targets are not added to updatedTargets, so no event reports their
                // removal.
                _knownTargets.Remove(targetToRemove);
            }
        }

        /// <summary>
        /// Handles targets that have legacy BTIL enabled and a COM port set. It checks an existing
        /// handle by reading the IMEI back, or tries to get a new handle. A handle is kept only
        /// when its IMEI equals UniqueId. The caller holds the lock.
        /// </summary>
        private void UpdateBtilStatus(List<ConnectionMonitorTarget> updatedTargets, List<ConnectionMonitorTarget> newTargets)
        {
            ConnectionMonitorTarget[] knownTargets = _knownTargets.ToArray();
            foreach (ConnectionMonitorTarget knownTarget in knownTargets)
            {
                if (knownTarget.LegacyBtilEnabled && !string.IsNullOrEmpty(knownTarget.LegacyBtilComPort))
                {
                    if (knownTarget.LegacyBtilHandle != 0)
                    {
                        // If the IMEI comes back empty or different, the handle is released and
                        // the target is reported as not connected. The next pass then tries to get
                        // a handle again.
                        string imei = BtilManager.GetImei(knownTarget.LegacyBtilHandle);

                        // The BTIL isn't a valid handle anymore... Set to false
                        if (string.IsNullOrEmpty(imei) || imei != knownTarget.UniqueId)
                        {
                            BtilManager.ReleaseBtilHandle(knownTarget.LegacyBtilHandle);
                            knownTarget.LegacyBtilHandle = 0;
                            knownTarget.LegacyBtilConnected = false;

                            updatedTargets.Add(knownTarget);
                        }
                    }
                    else
                    {
                        // A return value of 0 means no handle was obtained; the target stays
                        // untouched until the next pass.
                        uint btilHandle = BtilManager.GetBtilHandle(knownTarget.UniqueId,
                                                                    knownTarget.IsSimTarget,
                                                                    knownTarget.LegacyBtilComPort);

                        if (btilHandle != 0)
                        {
                            string imei = BtilManager.GetImei(btilHandle);

                            if (!string.IsNullOrEmpty(imei) && (imei == knownTarget.UniqueId))
                            {
                                knownTarget.LegacyBtilHandle = btilHandle;
                                knownTarget.LegacyBtilConnected = true;

                                updatedTargets.Add(knownTarget);
                            }
                            else
                            {
                                // Another target's adapter: leave the port free.
                                BtilManager.ReleaseBtilHandle(btilHandle);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Under the lock, disposes both timers, sets them to null and releases every BTIL handle
        /// still held. It then disposes both managers outside the lock. The targets keep their
        /// handle values.
        /// </summary>
        public void Uninitialize()
        {
            lock (_knownTargets)
            {
                // Stop polling the managers disposed below.
                if (_gatewayStatusUpdater != null)
                {
                    // Setting the field to null stops a tick that is already running from
                    // re-arming this timer.
                    _gatewayStatusUpdater.Dispose();
                    _gatewayStatusUpdater = null;
                }
                if (_btilStatusUpdater != null)
                {
                    _btilStatusUpdater.Dispose();
                    _btilStatusUpdater = null;
                }

                // Release all btil handles in case another Connection Monitor is attempting
                // to connect to the Btils.
                foreach (ConnectionMonitorTarget knownTarget in _knownTargets)
                {
                    if (knownTarget.LegacyBtilHandle != 0)
                    {
                        BtilManager.ReleaseBtilHandle(knownTarget.LegacyBtilHandle);
                    }
                }
            }

            // The managers are disposed only after both timers can no longer reschedule.
            BtilManager.Dispose();

            ConnectManager.Dispose();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Remote entry point for teardown; it does the same work as Uninitialize.
        /// </summary>
        public void Shutdown()
        {
            Uninitialize();
        }

        /// <summary>
        /// Waits until the first poll has finished, then returns each known target serialized in
        /// list order. It returns an empty array when there are none.
        /// </summary>
        public string[] GetTargets()
        {
            // In case the remoting client lists targets
            // before they've been detected.
            while (!_targetsScanned) {}

            // The count and the items are read under one lock, so they describe the same list.
            lock (_knownTargets)
            {
                int numTargets = _knownTargets.Count;

                if (numTargets == 0)
                {
                    return new string[0];
                }

                string[] targets = new string[numTargets];

                for (int i = 0; i < numTargets; i++)
                {
                    targets[i] = _knownTargets[i].Serialize();
                }

                return targets;
            }
        }

        /// <summary>
        /// Appends the target exactly as given. It assigns no TargetHandle and does not check for
        /// duplicates. TargetAdded is raised after the lock is released.
        /// </summary>
        public void AddTarget(ConnectionMonitorTarget newTarget)
        {
            lock (_knownTargets)
            {
                _knownTargets.Add(newTarget);
            }

            if (TargetAdded != null)
            {
                TargetAdded(newTarget.Serialize());
            }
        }

        /// <summary>
        /// An unknown handle does nothing. No event is raised. A gateway target that is still
        /// reported will be added again as a new target, with a new handle, on the next gateway
        /// pass.
        /// </summary>
        public void DeleteTarget(UInt32 targetHandle)
        {
            lock (_knownTargets)
            {
                ConnectionMonitorTarget target = GetTargetByHandle(targetHandle);

                if (target != null)
                {
                    // Release what the service holds for it.
                    if (target.LegacyBtilHandle != 0)
                    {
                        BtilManager.ReleaseBtilHandle(target.LegacyBtilHandle);
                    }
                    if (target.ConnectTarget != null)
                    {
                        target.ConnectTarget.Disconnect();
                    }

                    _knownTargets.Remove(target);
                }
            }
        }

        /// <summary>
        /// Copies only Name, LegacyBtilEnabled and LegacyBtilComPort from the client's copy,
        /// matched by TargetHandle. An unknown handle returns without raising an event.
        /// </summary>
        public void UpdateTarget(ConnectionMonitorTarget updatedTarget)
        {
            ConnectionMonitorTarget knownTarget;

            lock (_knownTargets)
            {
                knownTarget = GetTargetByHandle(updatedTarget.TargetHandle);

                if (knownTarget == null)
                {
                    return;
                }

                if (knownTarget.Name != updatedTarget.Name)
                {
                    knownTarget.Name = updatedTarget.Name;
                }

                if (knownTarget.LegacyBtilEnabled != updatedTarget.LegacyBtilEnabled)
                {
                    knownTarget.LegacyBtilEnabled = updatedTarget.LegacyBtilEnabled;

                    // Disabling BTIL releases the handle, which makes the BTIL pass skip the
                    // target from then on.
                    if (!knownTarget.LegacyBtilEnabled)
                    {
                        if (knownTarget.LegacyBtilHandle != 0)
                        {
                            BtilManager.ReleaseBtilHandle(knownTarget.LegacyBtilHandle);
                        }
                        knownTarget.LegacyBtilConnected = false;
                        knownTarget.LegacyBtilHandle = 0;
                    }
                }

                // For example, changing COM3 to COM4 releases the handle held on COM3 and clears
                // the connected flag. The next BTIL pass then calls GetBtilHandle with COM4.
                if (knownTarget.LegacyBtilComPort != updatedTarget.LegacyBtilComPort)
                {
                    knownTarget.LegacyBtilComPort = updatedTarget.LegacyBtilComPort;
                    if (knownTarget.LegacyBtilHandle != 0)
                    {
                        BtilManager.ReleaseBtilHandle(knownTarget.LegacyBtilHandle);
                    }
                    knownTarget.LegacyBtilConnected = false;
                    knownTarget.LegacyBtilHandle = 0;
                }
            }

            // Raised even when no field differed. The target is serialized outside the lock.
            if (TargetStatusChanged != null)
            {
                TargetStatusChanged(knownTarget.Serialize());
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Linear search that returns the first target with the handle, or null. The caller holds
        /// the lock.
        /// </summary>
        private ConnectionMonitorTarget GetTargetByHandle(UInt32 targetHandle)
        {
            foreach (ConnectionMonitorTarget target in _knownTargets)
            {
                if (target.TargetHandle == targetHandle)
                {
                    return target;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns one more than the highest handle. For example, handles 1 and 4 give 5, and an
        /// empty list gives 1. A handle freed by DeleteTarget is reused only if it was the highest.
        /// </summary>
        private UInt32 GetNewTargetHandle()
        {
            UInt32 newHandle = 1;

            foreach (ConnectionMonitorTarget target in _knownTargets)
            {
                if (target.TargetHandle >= newHandle)
                {
                    newHandle = target.TargetHandle + 1;
                }
            }

            return newHandle;
        }

        #endregion
    }
}
