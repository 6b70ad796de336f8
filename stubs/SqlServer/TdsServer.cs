/*
 * Stand-in for SQL Server, which this machine can't have: a server that speaks the start of TDS on
 * 127.0.0.1, enough for a client to log in. For each connection it answers PRELOGIN saying that it
 * does not support encryption, reads LOGIN7 and accepts the login only when the user name and the
 * password (which LOGIN7 carries scrambled) match its own, with LOGINACK and DONE; a wrong login
 * gets the login-failed ERROR and DONE, and the connection is closed. Nothing after the login is
 * served.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        private const byte PreLoginMessage = 0x12;
        private const byte Login7Message = 0x10;
        private const byte TabularResult = 0x04;

        private readonly TcpListener listener;
        private readonly string userName;
        private readonly string password;

        public TdsServer(int port, string userName, string password)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// The port listened on, once started; port 0 asks the system for a free one.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    if (ReadMessage(stream, out var preLogin) == PreLoginMessage)
                    {
                        WriteMessage(stream, PreLoginResponse());
                    }

                    if (ReadMessage(stream, out var login) != Login7Message)
                    {
                        return;
                    }

                    var loggedIn = LoginText(login, 40, false) == userName && LoginText(login, 44, true) == password;
                    WriteMessage(stream, loggedIn ? LoginAck() : LoginFailed(LoginText(login, 40, false)));
                    if (loggedIn)
                    {
                        // Keeps the connection until the client closes it.
                        while (ReadMessage(stream, out _) != 0)
                        {
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message, and gives the
        /// message type and the joined payload; 0 when the client has closed the connection.
        /// </summary>
        private static byte ReadMessage(Stream stream, out byte[] payload)
        {
            var data = new List<byte>();
            byte type = 0;
            var header = new byte[8];
            do
            {
                if (!ReadExactly(stream, header))
                {
                    payload = null;
                    return 0;
                }

                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body))
                {
                    payload = null;
                    return 0;
                }

                data.AddRange(body);
            }
            while ((header[1] & 0x01) == 0);

            payload = data.ToArray();
            return type;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }

                read += count;
            }

            return true;
        }

        /// <summary>
        /// Sends a tabular result message as one packet marked end of message.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] payload)
        {
            var length = payload.Length + 8;
            stream.Write(new byte[] { TabularResult, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// The option list (token, offset and length, both big-endian) and its data: VERSION,
        /// ENCRYPTION set to ENCRYPT_NOT_SUP, INSTOPT and MARS.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            var options = new[]
            {
                new byte[] { 0x00, 16, 0, 0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0x00 },
            };
            var tokens = new byte[] { 0x00, 0x01, 0x02, 0x04 };
            var header = new List<byte>();
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                header.AddRange(new[] { tokens[i], (byte)(offset >> 8), (byte)offset, (byte)(options[i].Length >> 8), (byte)options[i].Length });
                offset += options[i].Length;
            }

            header.Add(0xFF);
            return header.Concat(options.SelectMany(x => x)).ToArray();
        }

        /// <summary>
        /// A text of LOGIN7 whose offset and length in characters stand at the given place of the
        /// fixed part. The password is scrambled: each byte had its nibbles swapped and was then
        /// XORed with 0xA5, which this undoes.
        /// </summary>
        private static string LoginText(byte[] login, int place, bool scrambled)
        {
            var offset = BitConverter.ToUInt16(login, place);
            var bytes = login.Skip(offset).Take(BitConverter.ToUInt16(login, place + 2) * 2).ToArray();
            if (scrambled)
            {
                bytes = bytes.Select(x => (byte)(x ^ 0xA5)).Select(x => (byte)((x << 4) | (x >> 4))).ToArray();
            }

            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// LOGINACK for T-SQL at TDS 7.4, then DONE.
        /// </summary>
        private static byte[] LoginAck()
        {
            var name = Encoding.Unicode.GetBytes("SqlServer stand-in");
            var body = new List<byte> { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) };
            body.AddRange(name);
            body.AddRange(new byte[] { 16, 0, 0, 0 });
            return Token(0xAD, body).Concat(Done(0)).ToArray();
        }

        /// <summary>
        /// ERROR 18456 (login failed), class 14, then DONE marked as an error.
        /// </summary>
        private static byte[] LoginFailed(string user)
        {
            var message = Encoding.Unicode.GetBytes($"Login failed for user '{user}'.");
            var body = new List<byte>(BitConverter.GetBytes(18456)) { 1, 14 };
            body.AddRange(BitConverter.GetBytes((ushort)(message.Length / 2)));
            body.AddRange(message);
            body.AddRange(new byte[] { 0, 0, 0, 0, 0, 0 });
            return Token(0xAA, body).Concat(Done(0x02)).ToArray();
        }

        private static IEnumerable<byte> Token(byte token, List<byte> body) => new[] { token }.Concat(BitConverter.GetBytes((ushort)body.Count)).Concat(body);

        private static byte[] Done(ushort status) => new byte[] { 0xFD }.Concat(BitConverter.GetBytes(status)).Concat(new byte[10]).ToArray();
    }
}
