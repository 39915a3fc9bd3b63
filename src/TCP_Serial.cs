using System;
using System.Net.Sockets;
using System.Threading;

namespace Serv {
    public class TCP_Serial : IDisposable {
        private byte[] recvBuf = new byte[1024];
        private Socket sock;
        private NetworkStream strm;
        private int readTimeOut;
        private int writeTimeOut;

        public TCP_Serial() {
        }

        public TCP_Serial(Socket clientSocket) {
            sock = clientSocket;
            strm = new NetworkStream(sock);
            sock.Blocking = true;
        }

        public int ReadTimeout {
            get { return readTimeOut; }
            set { readTimeOut = value; }
        }

        public int WriteTimeout {
            get { return writeTimeOut; }
            set { writeTimeOut = value; }
        }

        public bool IsOpen {
            get {
                return true;
            }
        }

        public void Open() {

        }

        public void Close() {
            Dispose();
        }

        /// <summary>
        /// Receives until nothing is available, so all queued input is dropped.
        /// </summary>
        public void DiscardInBuffer() {
            while (sock.Available > 0)
                sock.Receive(recvBuf);
        }

        public void Write(byte[] data, int offset, int len) {
            strm.Write(data, offset, len);
        }

        public int Read(byte[] data, int offset, int len) {
            return strm.Read(data, offset, len);
        }

        /// <summary>
        /// Polls Available every 50 ms until ReadTimeout milliseconds have passed, so the wait can
        /// run up to one sleep longer. Available is checked at least once, even when ReadTimeout
        /// is zero or less.
        /// </summary>
        public int ReadByte() {
            var start = DateTime.Now;
            do {
                if (sock.Available > 0) {
                    return strm.ReadByte();
                }

                Thread.Sleep(50);
            } while ((DateTime.Now - start).TotalMilliseconds < ReadTimeout);

            throw new TimeoutException("Tout");
        }

        /// <summary>
        /// A zero-length send in non-blocking mode tests the link without putting any bytes on the
        /// wire.
        /// </summary>
        public bool IsConnected() {
            if (sock == null) return false;
            var blocked = sock.Blocking;
            try {
                sock.Blocking = false;
                sock.Send(new byte[1], 0, SocketFlags.None);
                return true;
            } catch (SocketException e) {
                // Winsock's would-block error: the send could not finish immediately, but the
                // connection is still up.
                if (e.NativeErrorCode == (int)SocketError.WouldBlock) {
                    return true;
                } else {
                    return false;
                }
            } finally {
                // Restores the caller's blocking mode whatever the outcome.
                sock.Blocking = blocked;
            }
        }

        /// <summary>
        /// Errors from Shutdown and Close are ignored so Dispose can be called again. Afterwards
        /// sock is null, so IsConnected returns false.
        /// </summary>
        public void Dispose() {
            if (sock != null) {
                try {
                    sock.Shutdown(SocketShutdown.Both);
                } catch { }
                try {
                    sock.Close();
                } catch { }
            }

            sock = null;
        }
    }
}
