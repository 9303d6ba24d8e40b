/*
 * Builds a binary message in a growable byte list: pushback writes an untagged header, each Write
 * adds a one-byte EDataType tag and then the value's bytes, and AppendLen finally puts a four-byte
 * length in front. Multi-byte integers are copied byte by byte from memory, so their byte order
 * follows the host's. GetBuffer hands the finished list to the caller. StateObject holds
 * per-socket receive state, and its SizeOfDataLen constant sets the width of the length prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using log4net;
using Newtonsoft.Json.Converters;

namespace Bravilio.ixreRio.ABE.Resource.Utilities
{
    public class SerializationCommon
    {
        /// <summary>
        /// Its single character, code 8, is written twice by WriteAZWString to end a string.
        /// </summary>
        public const string arrDelim = "\x0008";
        /// <summary>
        /// Each value is the one-byte tag that a Write method puts before the data it describes.
        /// </summary>
        public enum EDataType
        {
            eDataTypeByte = 1,              // 1
            eDataTypeWord,                  // 2
            eDataTypeDWord,                 // 3
            eDataTypeWSTR,                  // 4
            eDataTypeByteArray = 5,         // 5
            eDataTypeSafeArray = 6,         // 6
            eDataTypeAZWString = 7          // 7
        };

    }

    public class Serializer : SerializationCommon
    {
        private List<byte> m_buf = new List<byte>();
        public static uint DEFAULT_BUFFER_SIZE;

        public Serializer()
        {
            DEFAULT_BUFFER_SIZE = 1024;
        }

        public Serializer(uint reserveBytes)
        {
        }

        /// <summary>
        /// Copies the two bytes in memory order, so on a little-endian host 0x1234 appends 0x34 and
        /// then 0x12.
        /// </summary>
        public unsafe void push_back(UInt16 w)
        {
            byte* ptr = (byte*)&w;

            m_buf.Add(*ptr);
            m_buf.Add(*(ptr + 1));
        }

        /// <summary>
        /// The header that pushback wrote at the front of the buffer, before AppendLen.
        /// </summary>
        public unsafe OhMessageHeader PeekHeader(OhMessageHeader ohMessageHeader)
        {
            byte* ptr = (byte*)&ohMessageHeader;
            int iCounter = 0;
            // Copies only when the buffer is strictly longer than the header; otherwise the
            // argument is returned unchanged.
            if (m_buf.Count() > sizeof(OhMessageHeader))
            {
                for (iCounter = 0; iCounter < sizeof(OhMessageHeader); iCounter++)
                    *(ptr + iCounter) = m_buf[iCounter];
            }
            return ohMessageHeader;
        }

        public List<byte> GetBuffer()
        {
            // Returns the live list rather than a copy, so later writes show up in it and a
            // caller's edits change the message.
            return m_buf;
        }

        /// <summary>
        /// Inserts the first SizeOfDataLen (4) bytes of len at indexes 0 to 3, keeping their memory
        /// order; each call adds another prefix at the front, so call it once, after all other
        /// writes.
        /// </summary>
        public unsafe void AppendLen(int len)
        {
            int i = 0;

            byte* pLen = (byte*)&len;

            for (i = 0; i < StateObject.SizeOfDataLen; i++)
            {
                m_buf.Insert(i, pLen[i]);
            }
        }

        public unsafe void push_back(UInt32 dw)
        {
            byte* ptr = (byte*)&dw;
            m_buf.Add(*ptr);
            m_buf.Add(*(ptr + 1));
            m_buf.Add(*(ptr + 2));
            m_buf.Add(*(ptr + 3));
        }

        /// <summary>
        /// Header fields go in untagged: jobType cut to one byte, seqNum and compression through
        /// the push_back overload for their type, then elemsCount.
        /// </summary>
        public void pushback(OhMessageHeader header)
        {
            m_buf.Add((byte)header.jobType);
            push_back(header.seqNum);
            push_back(header.compression);
            m_buf.Add(header.elemsCount);
        }

        public void Write(byte data)
        {
            m_buf.Add((byte)EDataType.eDataTypeByte);
            m_buf.Add(data);
        }

        public void Write(UInt16 data)
        {
            m_buf.Add((byte)EDataType.eDataTypeWord);
            push_back(data);
        }

        public void Write(UInt32 data)
        {
            m_buf.Add((byte)EDataType.eDataTypeDWord);
            push_back(data);
        }

        public void Write(string pWideCharData)
        {
            m_buf.Add((byte)EDataType.eDataTypeByteArray);
            if (pWideCharData != null)
            {
                // Encoding.ASCII turns any non-ASCII character into '?', so each character gives
                // one byte; no length or terminator follows.
                byte[] asciiBytes = Encoding.ASCII.GetBytes(pWideCharData);
                int length = asciiBytes.Length;

                for (int i = 0; i < length; i++)
                {
                    m_buf.Add(asciiBytes[i]);
                }
            }
            else
            {
                m_buf.Add((byte)48);
            }
        }

        public unsafe void Write(byte* pData, uint dwSize)
        {
            m_buf.Add((byte)EDataType.eDataTypeByteArray);

            // A null pointer writes length 0 and no data whatever dwSize says; three bytes on a
            // little-endian host give 5, 3, 0, 0, 0 and then the three bytes.
            uint sizeToWrite = (pData == null ? 0 : dwSize);
            push_back(sizeToWrite);
            if (pData != null && dwSize > 0)
            {
                for (int i = 0; i < sizeToWrite; i++)
                    m_buf.Add(*(pData + i));
            }
        }

        public void WriteAZWString(string pWideCharData)
        {
            m_buf.Add((byte)EDataType.eDataTypeAZWString);
            if (pWideCharData != null)
            {
                byte[] asciiBytes = Encoding.ASCII.GetBytes(pWideCharData);
                int length = asciiBytes.Length;

                for (int i = 0; i < length; i++)
                {
                    m_buf.Add(asciiBytes[i]);
                }

                // Two delimiter bytes mark where the string ends.
                m_buf.Add((byte)arrDelim[0]);
                m_buf.Add((byte)arrDelim[0]);
            }
            else
            {
                m_buf.Add((byte)48);
                m_buf.Add((byte)48);
            }
        }
    }

    /// <summary>
    /// Per-connection receive state: the socket, an 8192-byte read buffer, a packet length and a
    /// byte count.
    /// </summary>
    public class StateObject
    {
        public Socket workSocket = null;
        public const int BufferSize = 8192;
        public byte[] buffer = new byte[BufferSize];
        public const int SizeOfDataLen = 4;
        public uint pktLen = 0;
        public int lastbytesread = 0;
        public StringBuilder sb = new StringBuilder();
        private static readonly ILog logger = LogManager.GetLogger(typeof(Deserializer));
    }
}
