/*
 * Listens for TCP connections on all IPv4 interfaces and passes each accepted client socket to the
 * Connected subscribers. Start binds the listener and begins a chain of asynchronous accepts,
 * where each callback starts the next accept before it dispatches the client. Stop closes the
 * listener, which ends the chain.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Serv {
    public class FPTcpServ {
        private Socket sock;
        private TcpServerEventDlgt listeners;
        private bool running;

        public FPTcpServ() {
        }

        public event TcpServerEventDlgt Connected {
            add {
                // Both accessors lock on this, as AcceptConnection does, so subscription changes
                // and accept steps never overlap.
                lock (this) {
                    listeners += value;
                }
            }
            remove {
                lock (this) {
                    listeners -= value;
                }
            }
        }

        public bool Running {
            get { return running; }
        }

        private void setRunning(bool val) {
            running = val;
        }

        public void Start(int port) {
            if (Running)
                throw new Exception("server already running");
            var endPoint = new IPEndPoint(IPAddress.Any, port);
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try {
                sock.Bind(endPoint);
                sock.Listen(10);
            } catch {
                // If bind or listen fails, the socket is closed and running stays false, so Start
                // can be called again.
                sock.Close();
                throw;
            }
            sock.BeginAccept(AcceptConnection, null);
            setRunning(true);
        }

        public void Stop() {
            if (!Running) {
                // Calling Stop before a successful Start throws.
                throw new Exception("server not running");
            }
            sock.Close();
            setRunning(false);
        }

        protected void AcceptConnection(IAsyncResult res) {
            try {
                Socket clientSock;
                lock (this) {
                    if (sock == null)
                        return;
                    try {
                        clientSock = sock.EndAccept(res);
                    } catch (SocketException e) when (e.SocketErrorCode != SocketError.OperationAborted) {
                        // The client failed during the accept, not the listener: accept the next one.
                        sock.BeginAccept(AcceptConnection, null);
                        return;
                    }
                    // The next accept starts before the handler runs, so a slow handler does not
                    // hold up later clients.
                    sock.BeginAccept(AcceptConnection, null);
                }

                // With no subscriber, the client connection is closed at once instead of being
                // left open.
                // The subscribers are read once, so a handler removed meanwhile cannot leave it null.
                var handler = listeners;
                if (handler == null)
                    clientSock.Close();
                else
                    handler(this, clientSock);
            } catch (ObjectDisposedException) {
                // A callback that reaches a listener disposed by Stop ends up here, and no further
                // accept is started.
                return;
            } catch (SocketException) {
                // A closed listening socket ends the pending accept with OperationAborted.
                return;
            }
        }

        public delegate void TcpServerEventDlgt(object sender, Socket clientSock);
    }
}
