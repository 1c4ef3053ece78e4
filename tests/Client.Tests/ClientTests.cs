/*
 * Runs the built client as a child process against a listener on loopback port 1322, feeding it
 * console input and checking what it prints. Run starts the listener only when a server behaviour
 * is given, accepts one connection on a background task and passes that behaviour a reader, an
 * auto-flushing writer and the socket. Echo records each received line and replies with a prefix.
 * The facts cover an exit command, end of console input, and three failures: nothing listening, a
 * server that hangs up silently, and a reset connection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Client.Tests;

// One class, so that no two tests race for port 1322.
public class ClientTests
{
    // Runs the built client on the given console input while serve, when given, plays the server.
    static string Run(string input, Action<StreamReader, StreamWriter, Socket>? serve)
    {
        // Left unstarted when serve is null, so the client finds nothing listening on the port.
        var listener = new TcpListener(IPAddress.Loopback, 1322);
        if (serve != null) listener.Start();
        var server = Task.Run(() =>
        {
            if (serve == null) return;
            using var socket = listener.AcceptSocket();
            using var stream = new NetworkStream(socket);
            serve(new StreamReader(stream), new StreamWriter(stream) { AutoFlush = true }, socket);
        });
        var start = new ProcessStartInfo("dotnet", "Client.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var client = Process.Start(start)!;
        var output = client.StandardOutput.ReadToEndAsync();
        _ = client.StandardError.ReadToEndAsync(); // Console.ReadKey throws on redirected input
        client.StandardInput.Write(input);
        // Closing stdin gives the client end of input right after the given text.
        client.StandardInput.Close();
        // A client still running after 20 seconds is killed, so a test cannot hang; output then
        // holds whatever it had printed.
        if (!client.WaitForExit(20_000)) client.Kill();
        listener.Stop();
        server.Wait(5_000);
        return output.Result;
    }

    // Greets, then answers every line until the client disconnects, adding each to received.
    static Action<StreamReader, StreamWriter, Socket> Echo(List<string> received) => (reader, writer, _) =>
    {
        writer.WriteLine("ciao");
        for (string? line; (line = reader.ReadLine()) != null; writer.WriteLine("eco " + line))
            received.Add(line);
    };

    [Fact]
    public void ChatsLineByLineUntilExit()
    {
        var received = new List<string>();
        // "tre" comes after exit, so it must never reach the server and received holds only the
        // first two lines.
        string output = Run("uno\ndue\nexit\ntre\n", Echo(received));
        Assert.Contains("Client connesso alla porta 1322", output);
        Assert.Contains("Server: ciao", output);
        Assert.Contains("$: eco uno", output);
        Assert.Contains("$: eco due", output);
        Assert.Contains("$: Premi un tasto per chiudere", output);
        Assert.Equal(["uno", "due"], received);
    }

    [Fact]
    public void EndOfConsoleInputEndsTheSession()
    {
        var received = new List<string>();
        // With no exit line, the session can end only because stdin was closed after "uno".
        string output = Run("uno\n", Echo(received));
        Assert.Contains("$: eco uno", output);
        Assert.Contains("$: Premi un tasto per chiudere", output);
        Assert.Equal(["uno"], received);
    }

    [Fact]
    public void ReportsFailures()
    {
        Assert.Contains("Errore: ", Run("uno\n", null));
        // This server returns at once, so the socket is disposed and the connection closed before
        // any greeting is sent.
        Assert.Contains("Server morto", Run("uno\n", (_, _, _) => { }));
        string reset = Run("uno\n", (reader, writer, socket) =>
        {
            writer.WriteLine("ciao");
            reader.ReadLine();
            // A zero timeout sets linger to zero, so the connection is reset instead of closed
            // gracefully.
            socket.Close(0);
        });
        Assert.Contains("Connessione terminata dal server: ", reset);
    }
}
