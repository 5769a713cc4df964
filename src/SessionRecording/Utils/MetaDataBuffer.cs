/*
 * Holds one metadata packet's parts and writes them back to back into a caller's byte array: a
 * packet-type byte, the encoded time code, the encoded length, then the metadata bytes. Length
 * gives the size Write needs, and Write records each packet's start offset in a list the caller
 * supplies.
 */
using SessionRecording;
using System;
using System.Collections.Generic;
using System.IO;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Holds one encoded metadata packet (type, time code, length and data) and writes it into a destination buffer.
    /// </summary>
    class MetaDataBuffer
    {
        private PacketType m_PacketType;
        public byte[] m_EncodedTimeCode;
        private byte[] m_EncodedLength;
        private MemoryStream m_Metadata;
        private List<int> m_MetadataOffsets;

        public MetaDataBuffer(PacketType packetType, byte[] encodedTimeCode, byte[] encodedLength, MemoryStream metadata, List<int> metadataOffsets)
        {
            m_PacketType = packetType;
            m_EncodedTimeCode = encodedTimeCode;
            m_EncodedLength = encodedLength;
            m_Metadata = metadata;
            m_MetadataOffsets = metadataOffsets;
        }

        ~MetaDataBuffer()
        {
            if (m_Metadata != null)
            {
                m_Metadata.Close();
            }
        }
        public int Length()
        {
            // For example, a 4-byte time code, a 2-byte length and 10 bytes of metadata give 1 + 4
            // + 2 + 10 = 17.
            return 1 + m_EncodedTimeCode.Length + m_EncodedLength.Length + (int)m_Metadata.Length;
        }

        /// <summary>
        /// The destination must have Length() bytes free from offset onward; the offset recorded is
        /// that of the type byte.
        /// </summary>
        public void Write(byte[] destination, int offset)
        {
            m_MetadataOffsets.Add(offset);
            destination[offset++] = (byte)m_PacketType;
            Buffer.BlockCopy(m_EncodedTimeCode, 0, destination, offset, m_EncodedTimeCode.Length);
            offset += m_EncodedTimeCode.Length;
            Buffer.BlockCopy(m_EncodedLength, 0, destination, offset, m_EncodedLength.Length);
            offset += m_EncodedLength.Length;
            // Rewinding is needed because the stream may sit at any position, such as at its end
            // after it was filled.
            m_Metadata.Position = 0;
            m_Metadata.Read(destination, offset, (int)m_Metadata.Length);
        }
    }
}
