/*
 * Runs the eWrap.dll driver against a TcpListener that plays the peer the service connects to; the
 * listener's port goes into TargetIP through {P}. Started creates the service, sends 102 and
 * accepts its connection into peer, and tests then talk over that socket with Send, Receive and
 * PeerClosed. The tests cover start, pause and stop, dataset and bit ports, bad references, the
 * cycle modes, trigger kicks, timing, and reconnect after a lost peer. Dispose closes whatever
 * peer and listener a test left open.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using eWrap;
using Xunit;

namespace EdgeIO.Tests
{
    /// <summary>The TCP driver (eWrap.dll) against a TcpListener peer on 127.0.0.1.</summary>
    public class TcpTests : IDisposable
    {
        /// <summary>
        /// Not readonly: Listen replaces it when the reconnect test listens again.
        /// </summary>
        private TcpListener listener;
        /// <summary>
        /// Set by AcceptClient and replaced on each accept.
        /// </summary>
        private TcpClient peer;
        private readonly int port;

        public TcpTests()
        {
            // Port 0 picks a free port; the number is kept so the reconnect test can listen on it
            // again.
            Listen(0);
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Listen(int at)
        {
            listener = new TcpListener(IPAddress.Loopback, at);
            // ReuseAddress lets a new listener bind the same port after Stop while the old
            // connection may still linger in TIME_WAIT.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
        }

        private TcpClient AcceptClient()
        {
            var accept = listener.AcceptTcpClientAsync();
            // A bounded wait makes a service that never connects fail the test instead of hanging
            // it.
            Assert.True(accept.Wait(5000), "no connection from the service");
            peer = accept.Result;
            // Bounds the reads in Receive and PeerClosed at 5 s; a timeout surfaces as an
            // IOException.
            peer.ReceiveTimeout = 5000;
            return peer;
        }

        private byte[] Receive(int count)
        {
            byte[] data = new byte[count];
            // Read may return fewer bytes than asked for, so it loops until count bytes arrive; a
            // return of 0 means the peer closed.
            for (int got = 0; got < count;)
            {
                int n = peer.GetStream().Read(data, got, count - got);
                Assert.True(n > 0, "peer closed");
                got += n;
            }
            return data;
        }

        // Closed or reset: a close while another thread waits in a read on the socket is abortive.
        private bool PeerClosed()
        {
            try
            {
                // A read returning 0 is an orderly close; a read that gets data returns false.
                return peer.GetStream().Read(new byte[1], 0, 1) == 0;
            }
            catch (System.IO.IOException ex) when ((ex.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionReset)
            {
                return true;
            }
        }

        private void Send(string text)
        {
            peer.GetStream().Write(Encoding.ASCII.GetBytes(text));
        }

        // The service's properties; {P} is the peer's port.
        private string Config(int mode, int procMode, string more)
        {
            // {P} is replaced after the concatenation so the extra lines in more can use it too.
            return ("tag SERVICE.{S}.Mode USINT " + mode + "\ntag SERVICE.{S}.ProcessMode USINT " + procMode + "\n" +
                "tag SERVICE.{S}.Cycle UDINT 100\ntag SERVICE.{S}.InThreadNum USINT 1\ntag SERVICE.{S}.OutThreadNum USINT 1\n" +
                "tag SERVICE.{S}.Timeout UDINT 500\ntag SERVICE.{S}.ConnectChkCycle UDINT 200\n" +
                "tag SERVICE.{S}.KeepAlive BOOL 1\ntag SERVICE.{S}.KeepAliveTime UDINT 60000\n" +
                "tag SERVICE.{S}.TargetIP STRING - 127.0.0.1:{P}\n" + more).Replace("{P}", port.ToString());
        }

        /// <summary>
        /// InRef's value names InSet (UINT In1 plus UDINT In2, 6 bytes) and OutRef's names OutSet;
        /// InHead reads at offset 2 with the final port field set to 1.
        /// </summary>
        private const string Datasets =
            "tag In1 UINT\ntag In2 UDINT\ntag InHead UINT\ntag InRef UDINT - InSet\ndataset InSet In1 In2\n" +
            "in InRef 0 - 0\nin InHead 2 - 1\n" +
            "tag Out1 UINT\ntag Out2 UDINT\ntag OutRef UDINT - OutSet\ndataset OutSet Out1 Out2\nout OutRef 0 - 0\n";

        private Service Started(string service, string config)
        {
            Service s = new Service("eWrap.dll", service, config);
            Assert.Equal(0, s.InitResult);
            // Command 102 opens the connection that AcceptClient then takes.
            Assert.Equal(0, s.Command(102));
            AcceptClient();
            return s;
        }

        [Fact]
        public void StartPauseStopOpensAndClosesTheConnection()
        {
            using (Service s = Started("HiTCP_1", Config(3, 2, Datasets)))
            {
                Assert.Equal(true, s.Tag("SERVICE.HiTCP_1.Connected"));
                Assert.Equal(true, s.Tag("SERVICE.HiTCP_1.Run"));

                s.Command(103);
                Assert.Equal(false, s.Tag("SERVICE.HiTCP_1.Run"));

                // 101 ends the service: Ended is set, so Service.Dispose does not send 101 again.
                s.Command(101);
                Assert.True(s.Ended.IsSet);
                Assert.Equal(false, s.Tag("SERVICE.HiTCP_1.Connected"));
                Assert.Equal((byte)0, s.Tag("SERVICE.HiTCP_1.Status"));
                // The service closed its side of the socket.
                Assert.True(PeerClosed());
            }
        }

        [Fact]
        public void DatasetsMoveBetweenPeerAndTags()
        {
            using (Service s = Started("HiTCP_1", Config(3, 2, Datasets)))
            {
                // Outputs and input data are set before the single 104 so one pass moves data both
                // ways.
                s.Set("Out1", (ushort)0x4142);
                s.Set("Out2", 0x0A646358u);
                Send("AB\x01\x02\x03\x04");
                s.Command(104);

                // Out1 0x4142 little-endian is "BA", and Out2 0x0A646358 is "Xcd\n".
                Assert.Equal("BAXcd\n", Encoding.ASCII.GetString(Receive(6)));
                Service.WaitFor(() => (uint)s.Tag("In2") == 0x04030201u, "IN dataset");
                // "AB" little-endian gives 0x4241, and the four bytes 01 to 04 give In2
                // 0x04030201.
                Assert.Equal((ushort)0x4241, s.Tag("In1"));
                // The valid port at offset 2 reads the first two data bytes behind the length.
                Assert.Equal((ushort)0x4241, s.Tag("InHead"));
                Assert.Equal(0u, s.Tag("SERVICE.HiTCP_1.InThread00_LastError"));
            }
        }

        [Theory]
        [InlineData("tag InRef UDINT\nin InRef 0 - 0\n", eWrapCls.EW_NOADDRESS)]
        [InlineData("tag InRef UDINT - NoSuchSet\nin InRef 0 - 0\n", eWrapCls.EW_DATASET_NOTFOUND)]
        public void BadInputReferenceSetsLastError(string input, uint lastError)
        {
            // A UDINT with no value gives EW_NOADDRESS; naming an undeclared dataset gives
            // EW_DATASET_NOTFOUND.
            using (Service s = Started("HiTCP_1", Config(3, 2, input)))
            {
                s.Command(104);
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_1.InThread00_LastError") == lastError, "LastError");
                // EG_STS_BTH_ERR carries the fatal bit.
                Service.WaitFor(() => (bool)s.Tag("SERVICE.HiTCP_1.Error"), "Error");
            }
        }

        [Fact]
        public void CyclesKickByMode()
        {
            // Mode 1: input and output every cycle, no trigger.
            using (Service s = Started("HiTCP_1", Config(1, 2, Datasets)))
            {
                // The counters rise with no 104 sent, and so does Live.
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_1.OutThread00_Cnt") >= 3 && (uint)s.Tag("SERVICE.HiTCP_1.InThread00_Cnt") >= 3, "mode 1 I/O");
                Assert.True((uint)s.Tag("SERVICE.HiTCP_1.Live") >= 3);
            }
            // Mode 2: input every cycle, output on 104 only.
            using (Service s = Started("HiTCP_2", Config(2, 2, Datasets)))
            {
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_2.InThread00_Cnt") >= 3, "mode 2 input");
                // Output is sampled, then input runs three more cycles while output must stay
                // unchanged.
                uint output = (uint)s.Tag("SERVICE.HiTCP_2.OutThread00_Cnt");
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_2.InThread00_Cnt") >= 6, "mode 2 input goes on");
                Assert.Equal(output, s.Tag("SERVICE.HiTCP_2.OutThread00_Cnt"));
                s.Command(104);
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_2.OutThread00_Cnt") == output + 1, "mode 2 output on 104");
            }
            // Mode 3 with IntervalCycle: one trigger, then the workers repeat by themselves.
            using (Service s = Started("HiTCP_3", Config(3, 2, Datasets + "tag SERVICE.{S}.IntervalCycle UDINT 50\n")))
            {
                s.Command(104);
                // 18 bytes are three 6-byte OutSet frames from a single 104, so at least three
                // output passes ran.
                Receive(18);
                Assert.True((uint)s.Tag("SERVICE.HiTCP_3.OutThread00_Cnt") >= 3);
            }
        }

        [Fact]
        public void KickReachesTheWorkersAfterOneWithAPendingTrigger()
        {
            using (Service s = Started("HiTCP_1", Config(3, 2, Datasets).Replace("ThreadNum USINT 1", "ThreadNum USINT 2")))
            {
                // Thread 00 of each side still has its trigger pending: a kick finds its semaphore full.
                s.Edge.mEgFwDesc.ThreadInTbl[0].hTrigSem = new SemaphoreSlim(1, 1);
                // A semaphore at its maximum throws SemaphoreFullException on Release; thread 01
                // must still be kicked.
                s.Edge.mEgFwDesc.ThreadOutTbl[0].hTrigSem = new SemaphoreSlim(1, 1);
                s.Command(104);
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_1.InThread01_Cnt") == 1 && (uint)s.Tag("SERVICE.HiTCP_1.OutThread01_Cnt") == 1, "thread 01 kicked");
            }
        }

        [Fact]
        public void IntervalWorkersGoOnAfterPauseAndResume()
        {
            using (Service s = Started("HiTCP_1", Config(1, 2, Datasets + "tag SERVICE.{S}.IntervalCycle UDINT 300\n")))
            {
                // The first frame shows the interval workers are running.
                Receive(6);
                // Each resume kicks the workers while they sleep their interval.
                for (int i = 0; i < 3; i++)
                {
                    // Each 250 ms pause and each 250 ms resume fall inside the 300 ms interval.
                    s.Command(103);
                    Thread.Sleep(250);
                    s.Command(102);
                    Thread.Sleep(250);
                }
                uint count = (uint)s.Tag("SERVICE.HiTCP_1.OutThread00_Cnt");
                // Three more passes after the pause and resume loop show the workers kept going.
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_1.OutThread00_Cnt") >= count + 3, "output after resume");
            }
        }

        [Fact]
        public void ValueModeReadsAndWritesBitPorts()
        {
            // "in B0 0 0" reads bit 0 at offset 0; the outputs set bits 0 and 3 at address 8192.
            string ports = "tag B0 BOOL\ntag B1 BOOL\ntag B2 BOOL\nin B0 0 0\nin B1 0 1\nin B2 0 2\ntag W UINT\nin W 2\n" +
                "tag O0 BOOL\ntag O3 BOOL\nout O0 8192 0\nout O3 8192 3\ntag SERVICE.{S}.OutputDifferent USINT 1\n";
            using (Service s = Started("HiTCP_1", Config(3, 1, ports)))
            {
                s.Set("O0", true);
                s.Set("O3", true);
                Send("hello");
                s.Command(104);
                // Bits 0 and 3 give 0x09.
                Assert.Equal(new byte[] { 0x09 }, Receive(1));
                // The bit ports at offset 0 read the received length, 5.
                Service.WaitFor(() => (bool)s.Tag("B2"), "bit input");
                // 5 is binary 101: bits 0 and 2 are set, and bit 1 is clear.
                Assert.Equal(true, s.Tag("B0"));
                Assert.Equal(false, s.Tag("B1"));
                // The word port at offset 2 reads the first two data bytes, "he".
                Assert.Equal((ushort)0x6568, s.Tag("W"));

                // OutputDifferent: a changed word is written, an unchanged one is held back.
                s.Set("O3", false);
                Send("x");
                s.Command(104);
                // With only O0 left set, the byte is 0x01; the "x" sent just before gives the
                // input side data.
                Assert.Equal(new byte[] { 0x01 }, Receive(1));
                uint count = (uint)s.Tag("SERVICE.HiTCP_1.OutThread00_Cnt");
                s.Command(104);
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiTCP_1.OutThread00_Cnt") > count, "unchanged output pass");
                // After the pass completes, 200 ms let any late write arrive; 0 bytes available
                // shows nothing was sent.
                Thread.Sleep(200);
                Assert.Equal(0, peer.Available);
            }
        }

        [Fact]
        public void MeasureFillsTimesAndUpdateIndicatorWritesState()
        {
            using (Service s = Started("HiTCP_1", Config(3, 2, Datasets + "tag SERVICE.{S}.Measure BOOL 1\n")))
            {
                Send("AB\x01\x02\x03\x04");
                s.Command(104);
                Receive(6);
                // TimeMax is awaited first; by then the pass has also filled Time and TimeMin.
                Service.WaitFor(() => (float)s.Tag("SERVICE.HiTCP_1.InThread00_TimeMax") > 0, "input time");
                float time = (float)s.Tag("SERVICE.HiTCP_1.InThread00_Time");
                Assert.True(time > 0 && time <= (float)s.Tag("SERVICE.HiTCP_1.InThread00_TimeMax"));
                Assert.True((float)s.Tag("SERVICE.HiTCP_1.InThread00_TimeMin") > 0);
                Service.WaitFor(() => (float)s.Tag("SERVICE.HiTCP_1.OutThread00_Time") > 0, "output time");

                // UpdateIndicator copies the STATE fields into the Live and Error tags and returns
                // 0.
                s.Edge.STATE.Live = 4242;
                s.Edge.STATE.Error = true;
                Assert.Equal(0, s.Edge.UpdateIndicator());
                Assert.Equal(4242u, s.Tag("SERVICE.HiTCP_1.Live"));
                Assert.Equal(true, s.Tag("SERVICE.HiTCP_1.Error"));
            }
        }

        [Fact]
        public void LostPeerSetsErrorAndReconnectClearsIt()
        {
            string input = "tag In1 UINT\ntag InRef UDINT - InSet\ndataset InSet In1\nin InRef 0 - 0\n" +
                "tag SERVICE.{S}.ExecuteReConnect BOOL 1\ntag SERVICE.{S}.ReConnectCount UDINT 0\n";
            using (Service s = Started("HiTCP_1", Config(3, 2, input)))
            {
                peer.Close();
                // With no listener, the next pass cannot reconnect and sets Error.
                listener.Stop();
                s.Command(104);
                Service.WaitFor(() => (bool)s.Tag("SERVICE.HiTCP_1.Error"), "error on a lost peer");

                // Same port, thanks to ReuseAddress, so the next 104 can reconnect.
                Listen(port);
                s.Command(104);
                AcceptClient();
                Service.WaitFor(() => !(bool)s.Tag("SERVICE.HiTCP_1.Error"), "error cleared by reconnect");
            }
        }

        public void Dispose()
        {
            // peer is null when no connection was accepted.
            peer?.Close();
            listener.Stop();
        }
    }
}
