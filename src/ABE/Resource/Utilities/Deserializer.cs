using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bravilio.ixreRio.ABE.Resource.Utilities
{
    /// <summary>
    /// The reading side of Serializer: a packet (its length prefix already removed) starts with
    /// the job type byte, and every value after it carries the one-byte EDataType tag that
    /// Serializer writes before it.
    /// </summary>
    public class Deserializer : SerializationCommon
    {
        private byte[] m_buf = new byte[0];
        private uint m_len;
        private int m_pos;

        /// <summary>
        /// The job type is the first byte of a packet.
        /// </summary>
        public static unsafe OhMessageHeader.JobType PeekJobType(byte* pData, uint dataLen)
        {
            if (pData == null || dataLen == 0)
                return 0;
            return (OhMessageHeader.JobType)(*pData);
        }

        /// <summary>
        /// Takes the packet and skips its job type byte, which PeekJobType has already read.
        /// </summary>
        public void Init(byte[] data, uint dataLen)
        {
            m_buf = data;
            m_len = Math.Min(dataLen, (uint)data.Length);
            m_pos = 1;
        }

        public unsafe void Read(UInt32* pValue)
        {
            ReadTag(EDataType.eDataTypeDWord);
            Need(4);
            *pValue = BitConverter.ToUInt32(m_buf, m_pos);
            m_pos += 4;
        }

        public unsafe void Read(byte* pValue)
        {
            ReadTag(EDataType.eDataTypeByte);
            Need(1);
            *pValue = m_buf[m_pos++];
        }

        /// <summary>
        /// Reads a string: an AZWString (ended by two arrDelim bytes, "00" for null) or a byte
        /// array written by Serializer.Write(string), which runs to the end of the packet.
        /// The argument only selects this overload.
        /// </summary>
        public string Read(string unused)
        {
            EDataType tag = (EDataType)m_buf[m_pos];
            if (tag == EDataType.eDataTypeAZWString)
                return ReadAZXML();
            ReadTag(EDataType.eDataTypeByteArray);
            string text = Encoding.ASCII.GetString(m_buf, m_pos, (int)m_len - m_pos);
            m_pos = (int)m_len;
            return text;
        }

        /// <summary>
        /// Reads a SafeArray of strings: each element ends with one arrDelim byte and the array
        /// with a second one.
        /// </summary>
        public Array Read()
        {
            ReadTag(EDataType.eDataTypeSafeArray);
            var items = new List<string>();
            while (m_pos < m_len && m_buf[m_pos] != arrDelim[0])
            {
                int end = IndexOfDelim(m_pos);
                items.Add(Encoding.ASCII.GetString(m_buf, m_pos, end - m_pos));
                m_pos = end + 1;
            }
            m_pos++;
            return items.ToArray();
        }

        /// <summary>
        /// Reads an AZWString (XML text in the query replies) written by WriteAZWString.
        /// </summary>
        public string ReadAZXML()
        {
            ReadTag(EDataType.eDataTypeAZWString);
            if (m_pos + 1 < m_len && m_buf[m_pos] == (byte)'0' && m_buf[m_pos + 1] == (byte)'0'
                && (m_pos + 2 == m_len || m_buf[m_pos + 2] < arrDelim[0]))
            {
                m_pos += 2;
                return null;
            }
            int end = m_pos;
            while (end + 1 < m_len && !(m_buf[end] == arrDelim[0] && m_buf[end + 1] == arrDelim[0]))
                end++;
            if (end + 1 >= m_len)
                throw new InvalidDataException("AZWString without its end mark");
            string text = Encoding.ASCII.GetString(m_buf, m_pos, end - m_pos);
            m_pos = end + 2;
            return text;
        }

        private int IndexOfDelim(int from)
        {
            int i = from;
            while (i < m_len && m_buf[i] != arrDelim[0])
                i++;
            if (i >= m_len)
                throw new InvalidDataException("array element without its end mark");
            return i;
        }

        private void ReadTag(EDataType expected)
        {
            Need(1);
            if (m_buf[m_pos] != (byte)expected)
                throw new InvalidDataException("expected " + expected + " at " + m_pos + " but found tag " + m_buf[m_pos]);
            m_pos++;
        }

        private void Need(int count)
        {
            if (m_pos + count > m_len)
                throw new InvalidDataException("packet ends at " + m_len + ", " + count + " more bytes needed at " + m_pos);
        }
    }
}
