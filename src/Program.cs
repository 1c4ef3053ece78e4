/*
 * Runs a line-based console client for a TCP server on the local machine. It prints one greeting
 * line from the server, then sends each typed line and prints one reply line, until the user types
 * exit or console input ends. A closed connection or a failure is reported, and the program then
 * waits for a key press.
 */
using System.Net.Sockets;
using System.Text;

namespace Client
{
    class Program
    {
        private const int Porta = 1322;
        /// <summary>
        /// Used as the socket receive timeout, so a read that waits longer than this fails with an
        /// IOException.
        /// </summary>
        private const int TimeoutLetturaMs = 300_000; // 5 minuti


        static void Main(string[] args)
        {
            Console.WriteLine("Hello, Server!");
            try
            {
                using TcpClient client = new TcpClient("127.0.0.1", Porta);
                var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                client.ReceiveTimeout = TimeoutLetturaMs;
                Console.WriteLine("Client connesso alla porta " + Porta);

                using NetworkStream stream = client.GetStream();
                using StreamReader reader = new StreamReader(stream, utf8);
                using StreamWriter writer = new StreamWriter(stream, utf8)
                { AutoFlush = true };
                // AutoFlush: ogni WriteLine invia subito, senza Flush manuale

                string? welcomeInput = reader.ReadLine();
                // Null means the server closed the connection before sending a greeting.
                if (welcomeInput == null)
                {
                    Console.WriteLine("Server morto");
                    return;
                }
                Console.WriteLine("Server: " + welcomeInput);

                while (true)
                {
                    Console.Write("$: ");
                    string? msg = Console.ReadLine();
                    // "exit" is never sent to the server; null means console input has ended.
                    if (msg == null || msg == "exit")
                    {
                        break;
                    }
                    writer.WriteLine(msg);
                    // Each request reads exactly one reply line, so any extra lines from the
                    // server are shown as replies to later requests.
                    string? response = reader.ReadLine();
                    if (response == null)
                    {
                        Console.WriteLine("Server morto");
                        return;
                    }
                    Console.WriteLine(response);
                }
            }
            catch (IOException ex)
            {
                // A receive timeout arrives as an IOException wrapping a SocketException with the
                // TimedOut code.
                if (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
                    Console.WriteLine("Time out");
                else
                    Console.WriteLine("Connessione terminata dal server: " + ex.Message);
                Console.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore: " + ex.Message);
            }
            finally
            {
                Console.WriteLine("Premi un tasto per chiudere");
                Console.ReadKey();
            }
        }
    }
}
