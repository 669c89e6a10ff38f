/*
 * Listens on a free loopback port and speaks just enough TDS for SqlConnection to log in and send
 * commands, each answered with an error and never with rows. One thread accepts connections and
 * starts a background thread per client. Each client thread reads whole messages, answers
 * pre-login and login with fixed replies, and records batch and RPC text in a list guarded by a
 * lock. Tests read Received, or Clear it between checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Privovio.Tests
{
    /// <summary>
    /// Punkt końcowy TDS do testów: przyjmuje logowanie SqlConnection, zapisuje tekst każdego
    /// zapytania (Batch/RPC) i odpowiada na nie błędem "brak bazy". Nie zwraca żadnych danych.
    /// </summary>
    public sealed class FakeSqlServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which ConnectionString reads back
        /// from LocalEndpoint after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> received = new List<string>();

        public FakeSqlServer()
        {
            listener.Start();
            // The accept loop ends when Dispose stops the listener and AcceptTcpClient throws.
            // Background threads keep open clients from blocking process exit.
            new Thread(() => { try { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } } catch { } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Pooling=false makes every SqlConnection open its own socket and log in again, so each
        /// one reaches Serve.
        /// </summary>
        public string ConnectionString => $"Data Source=127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port};Initial Catalog=WaproMag;User ID=sa;Password=x;Connect Timeout=5;Pooling=false";

        /// <summary>Teksty zapytań, które doszły do serwera (UCS-2 odczytane z pakietów).</summary>
        public string[] Received { get { lock (received) return received.ToArray(); } }

        public void Clear() { lock (received) received.Clear(); }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var s = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        // Message types other than the four handled here get no reply.
                        byte type; byte[] msg = ReadMessage(s, out type);
                        if (type == 0x12) Send(s, PreLogin());
                        else if (type == 0x10) Send(s, LoginAck());
                        else if (type == 0x01 || type == 0x03)
                        {
                            // The bytes are decoded as UTF-16 from the first byte and again from
                            // the second, so query text starting at an odd offset is readable in
                            // one of the two copies.
                            lock (received) received.Add(Encoding.Unicode.GetString(msg) + "\n" + Encoding.Unicode.GetString(msg, 1, msg.Length - 1));
                            Send(s, Error("Brak bazy WaproMag (serwer testowy)"));
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Reads packets until one has the lowest status bit set, joining their bodies. The length
        /// in header bytes 2 and 3 is big-endian and includes the 8-byte header, so 0x00 0x28 means
        /// a 32-byte body.
        /// </summary>
        private static byte[] ReadMessage(Stream s, out byte type)
        {
            var all = new MemoryStream(); byte status;
            do
            {
                byte[] h = Read(s, 8); type = h[0]; status = h[1];
                byte[] body = Read(s, ((h[2] << 8) | h[3]) - 8); all.Write(body, 0, body.Length);
            } while ((status & 1) == 0);
            return all.ToArray();
        }

        private static byte[] Read(Stream s, int n)
        {
            var b = new byte[n];
            // Stream.Read may return fewer bytes than asked, hence the loop. A zero read means the
            // client closed, and the IOException ends Serve.
            for (int o = 0, r; o < n; o += r) if ((r = s.Read(b, o, n - o)) == 0) throw new IOException("koniec połączenia");
            return b;
        }

        /// <summary>
        /// Sends one packet whose status byte marks it as the last. Two length bytes limit the
        /// payload to 65527 bytes.
        /// </summary>
        private static void Send(Stream s, byte[] payload)
        {
            int len = payload.Length + 8;
            s.Write(new byte[] { 0x04, 0x01, (byte)(len >> 8), (byte)len, 0, 0, 1, 0 }, 0, 8);
            s.Write(payload, 0, payload.Length);
        }

        // VERSION, ENCRYPTION = NOT_SUP, INSTOPT, MARS
        private static byte[] PreLogin() => new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
            14, 0, 0, 0, 0, 0, 2, 0, 0 };

        private static byte[] LoginAck()
        {
            var t = new MemoryStream();
            byte[] name = Encoding.Unicode.GetBytes("fake");
            // The ack body is built first so its length can be written ahead of it; BitConverter
            // gives that length in the machine's byte order.
            var ack = new MemoryStream();
            ack.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) }, 0, 6); ack.Write(name, 0, name.Length); ack.Write(new byte[] { 14, 0, 0, 0 }, 0, 4);
            t.WriteByte(0xE3); t.Write(new byte[] { 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }, 0, 10); // kolacja
            t.WriteByte(0xAD); t.Write(BitConverter.GetBytes((ushort)ack.Length), 0, 2); ack.WriteTo(t);
            t.Write(Done(0), 0, 13);
            return t.ToArray();
        }

        private static byte[] Error(string text)
        {
            // The length field counts characters (text.Length), while two bytes per character are
            // written.
            byte[] msg = Encoding.Unicode.GetBytes(text);
            var e = new MemoryStream();
            e.Write(BitConverter.GetBytes(50000), 0, 4); e.WriteByte(1); e.WriteByte(16);
            e.Write(BitConverter.GetBytes((ushort)text.Length), 0, 2); e.Write(msg, 0, msg.Length);
            e.Write(new byte[] { 0, 0, 1, 0, 0, 0 }, 0, 6);
            var t = new MemoryStream();
            t.WriteByte(0xAA); t.Write(BitConverter.GetBytes((ushort)e.Length), 0, 2); e.WriteTo(t);
            t.Write(Done(2), 0, 13);
            return t.ToArray();
        }

        private static byte[] Done(ushort status)
        {
            // Only the first two bytes are set; the other eleven stay zero.
            var d = new byte[13]; d[0] = 0xFD; d[1] = (byte)status; return d;
        }

        public void Dispose() => listener.Stop();
    }
}
