// Stand-in for the line server that the client talks to; that server is not part of this project.
// It serves one client after another on 127.0.0.1 port 1322: one greeting line, then every line
// it receives is sent back, until the client disconnects.
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, 1322);
listener.Start();
while (true)
{
    using var socket = listener.AcceptSocket();
    using var stream = new NetworkStream(socket);
    var reader = new StreamReader(stream);
    var writer = new StreamWriter(stream) { AutoFlush = true };
    try
    {
        writer.WriteLine("Benvenuto");
        for (string? line; (line = reader.ReadLine()) != null;)
            writer.WriteLine(line);
    }
    catch (IOException) { } // the client went away; wait for the next one
}
