using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using PLCMServer.SharedData;
using PLLib.Devices;
using Xunit;

namespace SecureManagement.Tests
{
    public class SecManagerTests : Peers
    {
        // Register the device and keep in touch.
        [Fact]
        public void RegistrationConnectsAndSendsARollCall()
        {
            StartServer();
            Manager.Registration(Device);

            // The predicate accepts anything, so Connecting must be the very first status.
            Assert.Equal(MachineStatus.Connecting, Next(Statuses, a_status => true));
            Next(Statuses, a_status => a_status == MachineStatus.Connected);
            // The first ClientState the server gets is the roll call, carrying the registered
            // serial.
            Assert.Equal(Serial, Next<ClientState>(Server.Got).Serial);
        }

        [Fact]
        public void UnknownDeviceIsNotRegistered()
        {
            StartServer();
            Manager.Registration(new IPDevDescr(999, "1.0", IPAddress.Loopback));

            Next(Statuses, a_status => a_status == MachineStatus.DeviceNotRegistered);
        }

        [Fact]
        public void ClientConnectsOnceTheServerComesUp()
        {
            // No server is listening yet, so every connection attempt is refused.
            Manager.Registration(Device);
            // Registration's own status, the first attempt's and the retry's after a refusal.
            for (int i = 0; i < 3; i++)
                Next(Statuses, a_status => a_status == MachineStatus.Connecting);

            // The server comes up on the same port as the refused attempts, so a later retry
            // reaches it.
            StartServer();
            Next(Statuses, a_status => a_status == MachineStatus.Connected);
        }

        [Fact]
        public void DataSentAfterTheServerDroppedTheConnectionGoesOutOnceItIsBack()
        {
            StartServer();
            var l_statuses = new BlockingCollection<ConnectionStatus>();
            // Uses SrvSecureMng directly, beneath SecManager, to watch ConnectionStatus.
            var l_srvMng = new SrvSecureMng();
            l_srvMng.OnConnStatusChanged += l_statuses.Add;
            l_srvMng.CreateAndConnect();
            Next(l_statuses, a_status => a_status == ConnectionStatus.Connected);
            Server.Stop();
            Next(l_statuses, a_status => a_status == ConnectionStatus.DisconnectedByServer);

            StartServer();
            // A serialized ClientState with the RollCallRespose tag, as a roll call is sent.
            l_srvMng.SendData(Serializer.Serialize(new ClientState(Serial, 0, 0, DevJobs.NoJob, DateTime.Now)), PLCMDataType.RollCallRespose);
            Assert.Equal(Serial, Next<ClientState>(Server.Got).Serial);
            l_srvMng.DisposeSrvManager();
        }

        // Ask permission to run a program.
        [Fact]
        public void GrantedProgramSendsTheCodeToTheControllerAndTheArchiveToTheServer()
        {
            Register();
            var l_permission = AskPermission(GcodeFile);
            Assert.Equal(new byte[] { 1, 0, 0, 0 }.Concat(l_permission.EncryptedCode), Next(ControllerGot, a_message => a_message.Length == 36));
            var l_hash = Next<PLCMData>(Server.Got).Hash;
            var l_archive = Next<GcodeArchive>(Server.Got);
            Assert.Equal(l_permission.SessionID, l_archive.SessionID);
            // Matching the MD5 shows the archive sent is the very zip that was hashed for the
            // request.
            Assert.Equal(l_hash, MD5.Create().ComputeHash(l_archive.Archive));
        }

        [Fact]
        public void MissingFileIsRefusedAndASilentControllerThrows()
        {
            Register();
            Assert.False(AskPermission(Path.Combine(Path.GetTempPath(), "missing.nc")).AccessPermission);

            // With the controller stopped, AskServerPermition is expected to throw
            // SecManException.
            Controller.Stop();
            Assert.Throws<SecManException>(() => Manager.AskServerPermition(SecManager.ActionType.Program, GcodeFile, Device));
        }

        [Fact]
        public void ArchiveNotReceivedIsSentAgain()
        {
            Register();
            int l_confirms = 0;
            // Only the first ArchiveConfirm is turned into "not received", so exactly one resend
            // is expected.
            Server.Replace = (a_data, a_answer) =>
            {
                var l_confirm = a_answer as ArchiveConfirm;
                if (l_confirm != null && Interlocked.Increment(ref l_confirms) == 1) l_confirm.ArchiveReceived = false;
                return a_answer;
            };
            AskPermission(GcodeFile);

            // The original archive and the one resent after the false confirmation.
            Next<GcodeArchive>(Server.Got);
            Next<GcodeArchive>(Server.Got);
        }

        // Report the machine's state.
        [Fact]
        public void RollCallsCarryTheReportedLineAndState()
        {
            Register();

            // The state code is not the enum's value: 3 gives Working (value 4), and 7 gives
            // NoJob.
            Manager.getState(5, 3);
            Next<ClientState>(Server.Got, a_state => a_state.CurrLine == 5 && a_state.State == DevJobs.Working);
            Manager.getState(6, 7);
            Next<ClientState>(Server.Got, a_state => a_state.CurrLine == 6 && a_state.State == DevJobs.NoJob);
        }

        // Report the job's end.
        [Fact]
        public void JobEndCarriesTheSessionAndIsSentAgainWhenNotReceived()
        {
            // No roll-call tick comes within the test: only the confirmation makes it go again.
            Register(60000);
            // The first JobConfirm says StatusReceived false, so the same JobCompleted must arrive
            // twice with the permission's session.
            int l_confirms = 0;
            Server.Replace = (a_data, a_answer) =>
            {
                var l_confirm = a_answer as JobConfirm;
                if (l_confirm != null && Interlocked.Increment(ref l_confirms) == 1) l_confirm.StatusReceived = false;
                return a_answer;
            };
            var l_session = AskPermission(GcodeFile).SessionID;

            Manager.GcodeStopExecuting(GcodeFile);
            Assert.Equal(l_session, Next<JobCompleted>(Server.Got).SessionID);
            Assert.Equal(l_session, Next<JobCompleted>(Server.Got).SessionID);
        }

        [Fact]
        public void UnconfirmedJobEndTakesThePlaceOfRollCalls()
        {
            Register();
            // A confirmation of another session is dropped, so the job end stays unconfirmed.
            Server.Replace = (a_data, a_answer) => a_answer is JobConfirm ? new JobConfirm { Serial = Serial, SessionID = -1, StatusReceived = true } : a_answer;
            AskPermission(GcodeFile);

            Manager.GcodeStopExecuting(GcodeFile);
            // With the 200 ms roll-call period, each of the next three messages must still be a
            // JobCompleted, not a ClientState.
            Next<JobCompleted>(Server.Got);
            for (int i = 0; i < 3; i++)
                Assert.IsType<JobCompleted>(Next(Server.Got, a_data => true));
        }

        // MDI command.
        [Fact]
        public void MdiCommandIsSentOnlyWithADevice()
        {
            Register();

            // Nothing is sent without a device, so the first PLCMData taken must be the second
            // command.
            Manager.SendMDIcommand(SecManager.ActionType.MDI, "G0 Z50", null);
            Manager.SendMDIcommand(SecManager.ActionType.MDI, "G0 X0 Y0", Device);
            var l_request = Next<PLCMData>(Server.Got);
            Assert.Equal(SecManager.ActionType.MDI, l_request.Action);
            Assert.Equal("G0 X0 Y0", l_request.Entry);
            Next(Statuses, a_status => a_status == MachineStatus.PermissionGranted);
        }

        // Forced code request.
        [Fact]
        public void ForcedCodeRequestAsksTheControllerForACode()
        {
            // No Register call: the code request goes to the controller over UDP without a server.
            Manager.ForcedCodeRequest(Device);

            Assert.Equal(new byte[] { 0, 0, 0, 1 }, Next(ControllerGot, a_message => true));
        }

        // Server error.
        [Fact]
        public void ServerErrorMakesTheRequestGoAgain()
        {
            // No roll call may come between the request and the error.
            Register(60000);
            int l_requests = 0;
            // A null answer goes out as an ErrorRequest without payload. Only the first PLCMData
            // gets it, so a count of 2 shows the manager sent the request again.
            Server.Replace = (a_data, a_answer) => a_data is PLCMData && Interlocked.Increment(ref l_requests) == 1 ? null : a_answer;

            Assert.True(AskPermission(GcodeFile).AccessPermission);
            Assert.Equal(2, l_requests);
        }

        // Dispose.
        [Fact]
        public void DisposeEndsTheConnection()
        {
            Register();
            var l_left = new ManualResetEventSlim();
            Server.ClientLeft += l_left.Set;

            Manager.DisposeSecureManagement();
            Assert.True(l_left.Wait(10000));
        }
    }
}
