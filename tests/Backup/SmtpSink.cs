/*
 * A one-mail SMTP server on loopback. The constructor starts listening and accepts one client on a
 * background task. Received completes with the DATA lines once the client sends QUIT or closes,
 * and Dispose stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests.Backup
{
    /// <summary>
    /// A small SMTP server on 127.0.0.1 for the tests: takes one mail and hands on its DATA.
    /// </summary>
    internal sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener m_listener;

        public SmtpSink(int a_port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, a_port);
            m_listener.Start();
            // Listening starts before the accept task, so a client that connects at once is
            // queued.
            Received = Task.Run(() => ReceiveOne());
        }

        public Task<string> Received { get; }

        private string ReceiveOne()
        {
            using (TcpClient client = m_listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                var data = new StringBuilder();
                writer.WriteLine("220 localhost SMTP sink");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The verb is matched without regard to case; any other command, such as MAIL
                    // or RCPT, gets 250.
                    string command = line.Split(' ')[0].ToUpperInvariant();
                    if (command == "EHLO" || command == "HELO") writer.WriteLine("250 localhost");
                    else if (command == "DATA")
                    {
                        writer.WriteLine("354 end with .");
                        // Lines are collected up to a lone dot.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (command == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
                // Whatever was collected is returned, even if the client closed without QUIT.
                return data.ToString();
            }
        }

        public void Dispose() => m_listener.Stop();
    }
}
