// Stand-in for SQL Server (the update server's SUSDB database): a small TDS server on
// 127.0.0.1:14330 that answers the login, appends the text of every SQL batch it receives to the
// file named by its argument, and answers that the batch is done. It executes nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        static readonly object recordLock = new object();

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 14330);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[0])).Start();
            }
        }

        static void Serve(TcpClient client, string recordFile)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    if (type == 0x12)
                    {
                        // PRELOGIN: option table (VERSION at 11, 6 bytes; ENCRYPTION at 17, 1 byte),
                        // then the values; encryption is not supported, so no TLS follows.
                        Reply(stream, new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                            0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        // LOGIN7: its Kerberos token is not checked. LOGINACK for TDS 7.4, then DONE.
                        byte[] name = Encoding.Unicode.GetBytes("SqlServer");
                        MemoryStream ack = new MemoryStream();
                        ack.WriteByte(0xAD);
                        ack.Write(BitConverter.GetBytes((short)(10 + name.Length)), 0, 2);
                        ack.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) }, 0, 6);
                        ack.Write(name, 0, name.Length);
                        ack.Write(new byte[] { 0x10, 0x00, 0x00, 0x00 }, 0, 4);
                        ack.Write(Done(0x00), 0, 13);
                        Reply(stream, ack.ToArray());
                    }
                    else
                    {
                        if (type == 0x01)
                        {
                            // SQL batch: ALL_HEADERS (its first 4 bytes are its length), then the text.
                            int headers = BitConverter.ToInt32(message, 0);
                            lock (recordLock)
                                File.AppendAllText(recordFile, Encoding.Unicode.GetString(message, headers, message.Length - headers));
                        }
                        Reply(stream, Done(0x10));
                    }
                }
            }
        }

        // Reads one message, which may span several packets; null when the client has closed.
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(stream, header))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                    return false;
            return true;
        }

        // DONE token with the given status, no current command and a row count of 0.
        static byte[] Done(byte status)
        {
            return new byte[] { 0xFD, status, 0x00, 0x00, 0x00, 0, 0, 0, 0, 0, 0, 0, 0 };
        }

        // Sends a reply: one tabular result packet (type 0x04), end of message.
        static void Reply(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0x00, 0x00, 0x01, 0x00 }, 0, 8);
            stream.Write(payload, 0, payload.Length);
        }
    }
}
