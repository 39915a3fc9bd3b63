/*
 * xUnit tests that run a server on a free loopback port and drive it with real TcpClient
 * connections. Each test uses the socket handed to a temporary Connected handler, wrapped in
 * TCP_Serial. The tests check reads, writes, timeouts and discarding. They also check that a
 * client is closed when nothing is subscribed, and that Start and Stop can be repeated.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Serv {
    public class ServTests : IDisposable {
        private readonly FPTcpServ serv = new FPTcpServ();
        private readonly int port;

        public ServTests() {
            // Binding to port 0 lets the OS pick a free loopback port, which is released and then
            // given to the server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            serv.Start(port);
        }

        public void Dispose() {
            if (serv.Running)
                serv.Stop();
        }

        // Connects a client and wraps the socket that the server hands to a subscriber.
        private TCP_Serial Connect(out TcpClient client) {
            var handed = new TaskCompletionSource<Socket>();
            FPTcpServ.TcpServerEventDlgt handler = (sender, sock) => handed.TrySetResult(sock);
            serv.Connected += handler;
            client = new TcpClient("127.0.0.1", port);
            // Fails the test if no socket is handed over within 2000 ms of the client connecting.
            Assert.True(handed.Task.Wait(2000));
            // Removing the handler leaves later connections to other subscribers or to none.
            serv.Connected -= handler;
            return new TCP_Serial(handed.Task.Result);
        }

        [Fact]
        public void BytesPassBothWaysThroughHandedSocket() {
            var serial = Connect(out var client);
            var stream = client.GetStream();
            // Offset 1 and count 3 send bytes 1, 2 and 3 and skip the leading 9.
            serial.Write(new byte[] { 9, 1, 2, 3 }, 1, 3);
            var got = new byte[3];
            stream.ReadExactly(got, 0, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, got);

            stream.Write(new byte[] { 4, 5, 6 });
            serial.ReadTimeout = 2000;
            Assert.Equal(4, serial.ReadByte());
            Assert.Equal(2, serial.Read(got, 0, 2));
            Assert.Equal(5, got[0]);
            Assert.Equal(6, got[1]);
        }

        [Fact]
        public void ClientIsClosedWithoutSubscriber() {
            FPTcpServ.TcpServerEventDlgt handler = (sender, sock) => { };
            for (int i = 0; i < 2; i++) {
                using (var client = new TcpClient("127.0.0.1", port)) {
                    client.ReceiveTimeout = 2000;
                    // A read of 0 bytes means the server closed the connection, and ReceiveTimeout
                    // turns a missing close into an exception instead of a hang.
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
                // Adding and removing a handler means the second pass checks that an emptied
                // subscriber list also closes the client.
                serv.Connected += handler;
                serv.Connected -= handler;
            }
        }

        [Fact]
        public void StopRefusesClientsAndStartWorksAgain() {
            Connect(out _);
            serv.Stop();
            Assert.False(serv.Running);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            Assert.Equal("server not running", Assert.Throws<Exception>(() => serv.Stop()).Message);

            // Repeated Start and Stop on the same port must each rebind and release it.
            for (int i = 0; i < 20; i++) {
                serv.Start(port);
                serv.Stop();
            }
            serv.Start(port);
            Assert.Equal("server already running", Assert.Throws<Exception>(() => serv.Start(port)).Message);
            Connect(out _);
            // A crash from a left-over accept would end the test run here.
            Thread.Sleep(300);
        }

        [Fact]
        public void ReadByteTimesOutOrReturnsWaitingByte() {
            var serial = Connect(out var client);
            serial.ReadTimeout = 200;
            // With nothing sent, the read must give up after about 200 ms.
            Assert.Throws<TimeoutException>(() => serial.ReadByte());

            client.GetStream().WriteByte(7);
            Thread.Sleep(200);
            // A byte that arrived during the sleep must still be returned with a zero timeout.
            serial.ReadTimeout = 0;
            Assert.Equal(7, serial.ReadByte());
        }

        [Fact]
        public void DiscardInBufferDropsAllWaitingInput() {
            var serial = Connect(out var client);
            // The 3000 bytes arrive during the sleep, so the next read only returns 42 if
            // DiscardInBuffer dropped all of them.
            client.GetStream().Write(new byte[3000]);
            Thread.Sleep(200);
            serial.DiscardInBuffer();

            client.GetStream().WriteByte(42);
            serial.ReadTimeout = 2000;
            Assert.Equal(42, serial.ReadByte());
        }

        [Fact]
        public void IsConnectedUntilClosed() {
            var serial = Connect(out _);
            Assert.True(serial.IsConnected());
            serial.Close();
            Assert.False(serial.IsConnected());
            // A second Close must not throw.
            serial.Close();
        }
    }
}
