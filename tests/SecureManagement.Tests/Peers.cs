using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PLCMServer.SharedData;
using PLLib.Devices;
using StandIns;
using Xunit;

namespace SecureManagement.Tests
{
    /// <summary>The server stand-in, recording what it gets and sends; Replace may change an answer.</summary>
    public class TestServer : ServerStandIn
    {
        public readonly BlockingCollection<object> Got = new BlockingCollection<object>();
        /// <summary>
        /// What actually went out after Replace; a null here was sent as an ErrorRequest without
        /// payload.
        /// </summary>
        public readonly BlockingCollection<object> Sent = new BlockingCollection<object>();
        public Func<object, object, object> Replace = (a_data, a_answer) => a_answer;

        public TestServer(int a_port, uint a_rollCallPeriod) : base(a_port, new uint[] { Peers.Serial }, a_rollCallPeriod)
        {
        }

        protected override object Answer(object a_data)
        {
            Got.Add(a_data);
            var l_answer = Replace(a_data, base.Answer(a_data));
            Sent.Add(l_answer);
            return l_answer;
        }
    }

    /// <summary>A SecManager on loopback with the stand-ins as its peers, a fresh port each test.</summary>
    public abstract class Peers : IDisposable
    {
        public const uint Serial = 1001;
        /// <summary>
        /// Shared by all instances and incremented once per instance, so the first fixture uses
        /// 16001, the next 16002, and so on.
        /// </summary>
        private static int s_port = 16000;
        private readonly int m_port = Interlocked.Increment(ref s_port);
        /// <summary>
        /// Binds the fixed UDP port 5002, so two fixtures cannot exist at once.
        /// </summary>
        protected readonly ControllerStandIn Controller = new ControllerStandIn();
        protected readonly BlockingCollection<byte[]> ControllerGot = new BlockingCollection<byte[]>();
        protected readonly BlockingCollection<MachineStatus> Statuses = new BlockingCollection<MachineStatus>();
        protected readonly IPDevDescr Device = new IPDevDescr(Serial, "1.0", IPAddress.Loopback);
        protected readonly string GcodeFile = Path.Combine(Path.GetTempPath(), "part.nc");
        protected readonly SecManager Manager;
        protected TestServer Server;

        protected Peers()
        {
            // Written before the SecManager below is created, so it gets this fixture's port.
            ConfigurationTests.WriteConfig("127.0.0.1", m_port);
            File.WriteAllText(GcodeFile, "G0 X0 Y0\nG1 X10 F300\nM30\n");
            // Subscribed before Start so that no datagram is missed.
            Controller.Received += ControllerGot.Add;
            Controller.Start();
            Manager = new SecManager();
            Manager.OnMachineStatusChanged += Statuses.Add;
        }

        public void Dispose()
        {
            Manager.DisposeSecureManagement();
            if (Server != null) Server.Stop();
            Controller.Stop();
        }

        protected void StartServer(uint a_rollCallPeriod = 200)
        {
            Server = new TestServer(m_port, a_rollCallPeriod);
            Server.Start();
        }

        /// <summary>
        /// Next drops the Connecting statuses that come before Connected.
        /// </summary>
        protected void Register(uint a_rollCallPeriod = 200)
        {
            StartServer(a_rollCallPeriod);
            Manager.Registration(Device);
            Next(Statuses, a_status => a_status == MachineStatus.Connected);
        }

        /// <summary>Asks permission for a program; returns once SecManager has the answer.</summary>
        protected SrvPermission AskPermission(string a_file)
        {
            Manager.AskServerPermition(SecManager.ActionType.Program, a_file, Device);
            Manager.SendPLCMData();
            var l_permission = Next<SrvPermission>(Server.Sent);
            var l_wanted = new[] { MachineStatus.StartNewJob, l_permission.AccessPermission ? MachineStatus.PermissionGranted : MachineStatus.PermissionNotGranted };
            // StartNewJob comes from the archive's callback, before or after the answer.
            var l_seen = new[] { Next(Statuses, l_wanted.Contains), Next(Statuses, l_wanted.Contains) };
            // Sorting makes the check independent of which of the two statuses came first.
            Assert.Equal(l_wanted.OrderBy(a_status => a_status), l_seen.OrderBy(a_status => a_status));
            return l_permission;
        }

        /// <summary>Takes items until one matches, for at most 10 s.</summary>
        protected static T Next<T>(BlockingCollection<T> a_items, Func<T, bool> a_match)
        {
            T l_item;
            var l_end = DateTime.Now.AddSeconds(10);
            // The timeout is recomputed on each pass from a fixed deadline, so non-matching items
            // do not stretch the 10 s. Math.Max keeps it from going negative, since TryTake waits
            // forever on -1 and throws on lower values.
            while (a_items.TryTake(out l_item, (int)Math.Max(0, (l_end - DateTime.Now).TotalMilliseconds)))
                if (a_match(l_item)) return l_item;
            Assert.Fail("nothing matching came in time");
            // Not reached in practice, because Assert.Fail throws.
            return l_item;
        }

        protected static T Next<T>(BlockingCollection<object> a_items, Func<T, bool> a_match = null) where T : class
        {
            // Filters a mixed queue such as Got or Sent by type, then by the optional predicate,
            // and casts the match.
            return (T)Next(a_items, a_item => a_item is T && (a_match == null || a_match((T)a_item)));
        }
    }
}
