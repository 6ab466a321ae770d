// Stand-in for the tool, not the tool itself: prints the arguments it was started with, holds the
// tool's lock file and prints each message that arrives on the tool's loopback port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

foreach (string arg in args)
{
    Console.WriteLine("arg: [" + arg + "]");
}

// The lock file that Instance.Check looks for, held as the running tool holds it.
using FileStream lockFile = new FileStream(Path.GetTempPath() + "77979911411187105110.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

TcpListener listener = new TcpListener(IPAddress.Loopback, 24442);
listener.Start();
while (true)
{
    // The launcher sends raw UTF-8 with no length prefix, so a message ends when the connection closes.
    using TcpClient client = listener.AcceptTcpClient();
    using StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
    Console.WriteLine("message: " + reader.ReadToEnd());
}
