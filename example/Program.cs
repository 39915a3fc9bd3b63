/*
 * Runs an echo server on the port given as the first argument: each socket the server hands to
 * Connected is wrapped, echoed one byte at a time, and closed once a read waits 5000 ms; Enter
 * stops the server.
 */
using System;

namespace Serv {
    // Echoes every byte a client sends until it is silent for 5 seconds.
    public class Program {
        public static void Main(string[] args) {
            int port = int.Parse(args[0]);
            var serv = new FPTcpServ();
            serv.Connected += (sender, clientSock) => {
                var serial = new TCP_Serial(clientSock);
                serial.ReadTimeout = 5000;
                try {
                    while (serial.IsConnected()) {
                        // ReadByte's int result is cast to a single byte and written straight
                        // back.
                        serial.Write(new byte[] { (byte)serial.ReadByte() }, 0, 1);
                    }
                } catch (TimeoutException) {
                }
                serial.Close();
            };
            serv.Start(port);
            Console.WriteLine("Listening on port " + port + "; Enter stops.");
            Console.ReadLine();
            serv.Stop();
        }
    }
}
