/*
 * Plays the server side of one SMTP conversation on a loopback port chosen by the OS, keeping
 * everything the client sends after DATA. The constructor starts the listener, reads the real port
 * into Port and starts ReceiveOne on the thread pool, so a test can point its mail settings at
 * Port and then await Message. Dispose only stops the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Paprika.Tests
{
    /// <summary>
    /// A minimal SMTP server on a free loopback port: it accepts one message and keeps its raw
    /// text (what the SMTP settings point at in the e-mail test).
    /// </summary>
    public sealed class LoopbackSmtpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; the real number exists only after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public int Port { get; }
        public Task<string> Message { get; }

        public LoopbackSmtpServer()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Message = Task.Run(() => ReceiveOne());
        }

        private async Task<string> ReceiveOne()
        {
            using (var client = await _listener.AcceptTcpClientAsync())
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                var data = new StringBuilder();
                // The client waits for this 220 greeting before sending its first command.
                writer.WriteLine("220 localhost");
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    var command = line.ToUpperInvariant();
                    // Commands are matched by prefix in any case. EHLO, MAIL FROM, RCPT TO and
                    // anything else get a plain 250.
                    if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        // Body lines are read until the lone dot. The client doubles a leading
                        // dot, so one is removed: "..x" becomes ".x". CRLF is put back so the text
                        // parses as a message.
                        for (string body; (body = reader.ReadLine()) != ".";)
                        {
                            data.Append(body.StartsWith("..") ? body.Substring(1) : body).Append("\r\n");
                        }
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    // After a DATA body, this 250 is the reply that accepts the message.
                    writer.WriteLine("250 OK");
                }
                return data.ToString();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
