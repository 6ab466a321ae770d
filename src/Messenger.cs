using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MacroWin_Launcher
{
    public static class Messenger
    {
        #region Public Void Methods

        /// <summary>
        /// Sends one message to the tool on the loopback port, retrying for as long as the tool may
        /// still be starting.
        /// </summary>
        public static void SendMessage(string message)
        {
            int attempts = 0;
            bool success = false;

            // Up to 40 attempts, each waiting at most 2000 ms to connect plus a 50 ms pause after
            // a failure, about 82 seconds in the worst case.
            while (!success && attempts++ < 40)
            {
                TcpClient client = null;
                try
                {
                    client = new TcpClient();
                    IAsyncResult result = client.BeginConnect(IPAddress.Parse("127.0.0.1"), 24442, null, null);

                    bool connected = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(2000));
                    if (!connected)
                    {
                        throw new Exception();
                    }

                    client.EndConnect(result);

                    NetworkStream stream = client.GetStream();

                    // The message is sent as raw UTF-8 with no length prefix, so the receiver
                    // reads until the connection closes.
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    stream.Write(bytes, 0, bytes.Length);

                    client.Close();

                    success = true;
                }
                catch
                {
                    // A failed attempt closes its socket, so that none is left open per retry.
                    client?.Close();
                    Thread.Sleep(50);
                }
            }
        }

        #endregion
    }
}
