// Stand-in for the ABE workspace server's broker: the packet format of its TCP protocol (4-byte length, job type byte, tagged values).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace AbeServer
{
    /// <summary>
    /// Job types as the client's OhMessageHeader.JobType numbers them.
    /// </summary>
    public static class Jobs
    {
        public const byte ConnectToWorkspace = 10;
        public const byte ListWorkspace = 20;
        public const byte NegotiateSession = 29;
        public const byte SendQuery = 50;
        public const byte Messages = 60;
        public const byte Response = 70;
    }

    /// <summary>
    /// Value tags (EDataType) and the string end mark.
    /// </summary>
    public static class Tags
    {
        public const byte Byte = 1;
        public const byte DWord = 3;
        public const byte ByteArray = 5;
        public const byte SafeArray = 6;
        public const byte AZWString = 7;
        public const byte Delim = 8;
    }

    /// <summary>
    /// A request from the client: job type, seqNum u32, compression u16 and elemsCount byte
    /// (untagged), then tagged values.
    /// </summary>
    public class PacketReader
    {
        private const int HeaderLength = 8;
        private readonly byte[] body;
        private int pos = HeaderLength;

        private PacketReader(byte[] body)
        {
            this.body = body;
        }

        public byte JobType => body[0];
        public uint SeqNum => BitConverter.ToUInt32(body, 1);

        /// <summary>
        /// Reads one whole packet from the socket; null when the client has gone.
        /// </summary>
        public static PacketReader Receive(Socket socket)
        {
            byte[] length = readExactly(socket, 4);
            if (length == null)
                return null;
            byte[] body = readExactly(socket, (int)BitConverter.ToUInt32(length, 0));
            if (body == null || body.Length < HeaderLength)
                return null;
            return new PacketReader(body);
        }

        private static byte[] readExactly(Socket socket, int count)
        {
            var data = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = socket.Receive(data, done, count - done, SocketFlags.None);
                if (read == 0)
                    return null;
                done += read;
            }
            return data;
        }

        public uint ReadDWord()
        {
            readTag(Tags.DWord);
            uint value = BitConverter.ToUInt32(body, pos);
            pos += 4;
            return value;
        }

        /// <summary>
        /// An AZWString (ended by two Delim bytes, "00" for null) or a byte array running to the
        /// end of the packet ("0" for null).
        /// </summary>
        public string ReadText()
        {
            if (body[pos] == Tags.ByteArray)
            {
                pos++;
                string rest = Encoding.ASCII.GetString(body, pos, body.Length - pos);
                pos = body.Length;
                return rest == "0" ? null : rest;
            }
            readTag(Tags.AZWString);
            // "00" is null only where the next value's tag (or the end) follows, so text that
            // starts with "00" (an encrypted password may) still reads as text.
            if (pos + 1 < body.Length && body[pos] == '0' && body[pos + 1] == '0'
                && (pos + 2 == body.Length || body[pos + 2] < Tags.Delim))
            {
                pos += 2;
                return null;
            }
            int end = pos;
            while (end + 1 < body.Length && !(body[end] == Tags.Delim && body[end + 1] == Tags.Delim))
                end++;
            if (end + 1 >= body.Length)
                throw new FormatException("string without its end mark at " + pos);
            string text = Encoding.ASCII.GetString(body, pos, end - pos);
            pos = end + 2;
            return text;
        }

        private void readTag(byte tag)
        {
            if (pos >= body.Length || body[pos] != tag)
                throw new FormatException("expected tag " + tag + " at " + pos);
            pos++;
        }
    }

    /// <summary>
    /// A reply: job type, then tagged values. Text goes out as ASCII (the client reads it through
    /// Encoding.ASCII), other characters as XML character references.
    /// </summary>
    public class PacketWriter
    {
        private readonly List<byte> body = new List<byte>();

        public PacketWriter(byte jobType)
        {
            body.Add(jobType);
        }

        public PacketWriter Byte(byte value)
        {
            body.Add(Tags.Byte);
            body.Add(value);
            return this;
        }

        public PacketWriter DWord(uint value)
        {
            body.Add(Tags.DWord);
            body.AddRange(BitConverter.GetBytes(value));
            return this;
        }

        public PacketWriter Text(string text)
        {
            body.Add(Tags.AZWString);
            body.AddRange(ascii(text));
            body.Add(Tags.Delim);
            body.Add(Tags.Delim);
            return this;
        }

        public PacketWriter Array(IEnumerable<string> items)
        {
            body.Add(Tags.SafeArray);
            foreach (string item in items)
            {
                body.AddRange(ascii(item));
                body.Add(Tags.Delim);
            }
            body.Add(Tags.Delim);
            return this;
        }

        /// <summary>
        /// The packet with its length in front, the body padded with trailing spaces to at least
        /// minBody bytes.
        /// </summary>
        public byte[] ToBytes(int minBody = 0)
        {
            while (body.Count < minBody)
                body.Add((byte)' ');
            var packet = new List<byte>(BitConverter.GetBytes((uint)body.Count));
            packet.AddRange(body);
            return packet.ToArray();
        }

        private static byte[] ascii(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == Tags.Delim)
                    sb.Append(' ');
                else if (c < 128)
                    sb.Append(c);
                else if (char.IsSurrogatePair(text, i))
                    sb.Append("&#").Append(char.ConvertToUtf32(text[i], text[++i])).Append(';');
                else
                    sb.Append("&#").Append((int)c).Append(';');
            }
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
