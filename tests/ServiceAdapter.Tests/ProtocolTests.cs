/*
 * Round-trips values through Serializer and Deserializer at the byte level. Packet puts the job
 * type byte in front of the serializer's buffer; PeekJobType reads that byte, and the
 * Deserializer's reads start after it. The class is unsafe because the reads and the peek take
 * pointers to locals or to a pinned array.
 */
using System;
using System.IO;
using System.Linq;
using Bravilio.ixreRio.ABE.Resource.Utilities;
using Xunit;

namespace ServiceAdapter.Tests
{
    public unsafe class ProtocolTests
    {
        private static byte[] Packet(Serializer ser, OhMessageHeader.JobType jobType)
        {
            // Inserting at index 0 changes the serializer's own buffer, so a second Packet call on
            // the same serializer would add a second job byte.
            ser.GetBuffer().Insert(0, (byte)jobType);
            return ser.GetBuffer().ToArray();
        }

        [Fact]
        public void WhatSerializerWritesDeserializerReadsBack()
        {
            var ser = new Serializer();
            ser.Write((UInt32)45);
            ser.Write((byte)OhMessageHeader.JobType.Job_AZSendQuery);
            ser.WriteAZWString("<Reply OID=\"7\"/>");
            // A null string is written and must come back as null, not as an empty string.
            ser.WriteAZWString(null);
            ser.Write("token");
            byte[] data = Packet(ser, OhMessageHeader.JobType.Job_AZResponse);

            fixed (byte* first = data)
                Assert.Equal(OhMessageHeader.JobType.Job_AZResponse, Deserializer.PeekJobType(first, (uint)data.Length));
            var deser = new Deserializer();
            deser.Init(data, (uint)data.Length);
            UInt32 length;
            deser.Read(&length);
            byte status;
            deser.Read(&status);
            Assert.Equal(45u, length);
            Assert.Equal((byte)OhMessageHeader.JobType.Job_AZSendQuery, status);
            Assert.Equal("<Reply OID=\"7\"/>", deser.ReadAZXML());
            Assert.Null(deser.ReadAZXML());
            // Casting null to string picks the string overload of Read.
            Assert.Equal("token", deser.Read((string)null));
        }

        [Fact]
        public void TheHeaderPeekedFromTheBufferIsTheOneWritten()
        {
            var ser = new Serializer();
            // seqNum 300 does not fit in a byte, so a header field written too narrowly would show
            // up here.
            ser.pushback(new OhMessageHeader { jobType = OhMessageHeader.JobType.Job_AZSendQuery, seqNum = 300, compression = 1, elemsCount = 2 });
            ser.Write((UInt32)7);
            // The header is still read from the front of the buffer after the UInt32 was written
            // behind it.
            OhMessageHeader header = ser.PeekHeader(new OhMessageHeader());
            Assert.Equal(OhMessageHeader.JobType.Job_AZSendQuery, header.jobType);
            Assert.Equal(300u, header.seqNum);
            Assert.Equal((UInt16)1, header.compression);
            Assert.Equal((byte)2, header.elemsCount);
        }

        [Fact]
        public void ReadsAnArrayOfStringsAndRefusesAWrongTag()
        {
            var ser = new Serializer();
            // Builds an array element by hand: the safe-array tag, each name as ASCII followed by
            // byte 8, one more 8 after the last name, then a UInt32.
            ser.GetBuffer().Add((byte)SerializationCommon.EDataType.eDataTypeSafeArray);
            foreach (string name in new[] { "Plant", "Utilities" })
            {
                ser.GetBuffer().AddRange(System.Text.Encoding.ASCII.GetBytes(name));
                ser.GetBuffer().Add(8);
            }
            ser.GetBuffer().Add(8);
            ser.Write((UInt32)1);
            byte[] data = Packet(ser, OhMessageHeader.JobType.Job_AZResponse);

            var deser = new Deserializer();
            deser.Init(data, (uint)data.Length);
            Assert.Equal(new[] { "Plant", "Utilities" }, deser.Read().Cast<string>());
            // The next element is the UInt32 written last, so reading it as a byte must throw; the
            // reader checks the element's type before taking bytes.
            Assert.Throws<InvalidDataException>(() => { byte wrong; deser.Read(&wrong); });
        }

        [Fact]
        public void AnUnterminatedStringIsRefused()
        {
            // A job byte followed by a short string body that the reader must refuse instead of
            // returning partial text.
            byte[] data = { (byte)OhMessageHeader.JobType.Job_AZMessages, 7, (byte)'a', (byte)'b', 8 };
            var deser = new Deserializer();
            deser.Init(data, (uint)data.Length);
            Assert.Throws<InvalidDataException>(() => deser.ReadAZXML());
        }
    }
}
