/*
 * Reads XGBoost model data from a stream through a BinaryReader, turning raw bytes into ints,
 * floats, doubles and strings. Plain reads are little-endian. The BE variants reverse each value's
 * bytes before BitConverter, which uses host byte order. Strings come in three encodings: an
 * 8-byte length prefix with UTF-8, a fixed byte count with UTF-8, and a 16-bit length prefix with
 * the modified UTF-8 decoded by ReadUTF. Each call consumes bytes, so callers must read fields in
 * their stored order. Dispose closes the reader along with its stream.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;

namespace BELRORIA.ML.Core.XGBoost.Util
{
    internal class ModelReader : IDisposable
    {
        System.IO.BinaryReader Reader;

        /// <summary>
        /// The FileStream opened here belongs to this reader and is closed through Dispose.
        /// </summary>
        [Obsolete]
        public ModelReader(String filename) : this(new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read))
        {

        }

        public ModelReader(Stream stream)
        {
            Reader = new System.IO.BinaryReader(stream);
        }

        public virtual int ReadByteAsInt()
        {
            return Reader.Read();
        }

        public virtual SByte[] ReadByteArray(int numBytes)
        {
            // Bytes are kept as signed values, so AsFloat and AsUnsignedInt must cast them back to
            // unsigned before decoding.
            return Array.ConvertAll(Reader.ReadBytes(numBytes), x => (SByte)x);
        }

        public virtual int ReadInt()
        {
            return ReadInt(false);
        }

        public virtual int ReadIntBE() // Read big-endian integer
        {
            return ReadInt(true);
        }

        /// <summary>
        /// Example of the big-endian path: bytes 00 00 01 02 are reversed to 02 01 00 00, which
        /// BitConverter reads as 0x0102 = 258 on a little-endian host.
        /// </summary>
        private int ReadInt(bool bigEndian)
        {
            int res = 0;
            if (!bigEndian)
            {
                res = Reader.ReadInt32();
            }
            else
            {
                byte[] bytearray = Reader.ReadBytes(4);
                Array.Reverse(bytearray);
                res = BitConverter.ToInt32(bytearray, 0);
            }

            return res;
        }

        public virtual int[] ReadIntArray(int numValues)
        {
            List<int> intList = new List<int>();
            for (int i = 0; i < numValues; i++)
            {
                 intList.Add(ReadInt(false));
            }

            return intList.ToArray();
        }

        public virtual UInt32 ReadUnsignedInt()
        {
            return Reader.ReadUInt32();
        }

        public virtual Int64 ReadLong()
        {
            return Reader.ReadInt64();
        }

        /// <summary>
        /// Uses the first four elements in host byte order. An array shorter than four throws.
        /// </summary>
        public virtual float AsFloat(SByte[] bytes)
        {
            return BitConverter.ToSingle(Array.ConvertAll(bytes, x => (byte)x), 0);
        }

        public virtual uint AsUnsignedInt(SByte[] bytes)
        {
            return BitConverter.ToUInt32(Array.ConvertAll(bytes, x => (byte)x), 0);
        }


        public virtual float ReadFloat()
        {
            return Reader.ReadSingle();
        }

        public virtual float[] ReadFloatArray(int numValues)
        {
            List<float> floatList = new List<float>();
            for (int i = 0; i < numValues; i++)
            {
                floatList.Add(Reader.ReadSingle());
            }
            return floatList.ToArray();
        }

        public virtual double[] ReadDoubleArrayBE(int numValues)
        {
            List<double> doubleList = new List<double>();
            for (int i = 0; i < numValues; i++)
            {
                byte[] bytearray = Reader.ReadBytes(8);
                Array.Reverse(bytearray);
                doubleList.Add(BitConverter.ToDouble(bytearray, 0));
            }
            return doubleList.ToArray();
        }

        /// <summary>
        /// Reads and discards the bytes. The count is cast to int, so the skip size must fit in an
        /// int.
        /// </summary>
        public virtual void Skip(Int64 numBytes)
        {
            Reader.ReadBytes((int)numBytes);
        }

        /// <summary>
        /// The length prefix is an 8-byte little-endian integer, and that many bytes are then
        /// decoded as UTF-8.
        /// </summary>
        public virtual string ReadString()
        {
            /// Pascal-style string
            long Length = Reader.ReadInt64();
            byte[] bytes = Reader.ReadBytes((int)Length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public virtual string ReadString(int numBytes)
        {
            /// C-style string
            byte[] bytes = Reader.ReadBytes(numBytes);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public virtual string ReadUTF()
        {
            // The two values are combined high then low, so 0x00 followed by 0x05 gives a length
            // of 5 bytes.
            int UTFLength = this.ReadByteAsInt();
            UTFLength = (short)(UTFLength << 8 | this.ReadByteAsInt());
            return ReadUTF(UTFLength);
        }

        /// <summary>
        /// Decodes utflen bytes of one-, two- and three-byte sequences into UTF-16 chars. Any
        /// sequence that is cut off or badly formed throws instead of being replaced.
        /// </summary>
        public virtual string ReadUTF(int utflen)
        {
            byte[] bytearr = Reader.ReadBytes(utflen);
            // Each char uses at least one byte, so utflen chars is always enough. The result keeps
            // only chararr_count of them.
            char[] chararr = new char[utflen];

            int c, char2, char3;
            int count = 0;
            int chararr_count = 0;

            // Fast path: copies leading ASCII bytes one to one and stops at the first byte above
            // 127, leaving count there for the general loop.
            while (count < utflen)
            {
                c = (int)bytearr[count] & 0xff;
                if (c > 127)
                {
                    break;
                }

                ++count;
                chararr[chararr_count++] = (char)c;
            }

            while (count < utflen)
            {
                c = (int)bytearr[count] & 0xff;

                switch (c >> 4)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        /* 0xxxxxxx*/
                        ++count;
                        chararr[chararr_count++] = (char)c;
                        break;
                    // Two-byte form, e.g. C3 A9: c>>4 is 12, and (0x03 << 6) | 0x29 = 0xE9 gives
                    // 'é'. The second byte must match 10xxxxxx.
                    case 12:
                    case 13:
                        /* 110x xxxx   10xx xxxx*/
                        count += 2;
                        if (count > utflen)
                        {
                            throw new Exception("malformed input: partial character at end");
                        }

                        char2 = (int)bytearr[count - 1];
                        if ((char2 & 0xC0) != 0x80)
                        {
                            throw new Exception($"malformed input around byte {count}");
                        }

                        chararr[chararr_count++] = (char)(((c & 0x1F) << 6) | (char2 & 0x3F));
                        break;
                    case 14:
                        /* 1110 xxxx  10xx xxxx  10xx xxxx */
                        count += 3;
                        if (count > utflen)
                        {
                            throw new Exception("malformed input: partial character at end");
                        }


                        char2 = (int)bytearr[count - 2];
                        char3 = (int)bytearr[count - 1];
                        if (((char2 & 0xC0) != 0x80) || ((char3 & 0xC0) != 0x80))
                        {
                            throw new Exception($"malformed input around byte {count - 1}");
                        }

                        chararr[chararr_count++] =(char)
                            (((c & 0x0F) << 12) |
                            ((char2 & 0x3F) << 6) |
                            (char3 & 0x3F));
                        break;
                    // A continuation byte (10xx) where a lead byte is expected, or a 1111 lead
                    // byte, has no valid decoding here, so it throws.
                    default:
                        /* 10xx xxxx, 1111 xxxx */
                        throw new Exception($"malformed input around byte {count}");
                }
            }
            // The number of chars produced may be less than utflen
            return new String(chararr, 0, chararr_count);
        }

        public virtual void Dispose()
        {
            // The BinaryReader was created without leaveOpen, so closing it also closes the
            // underlying stream.
            Reader.Close();
        }
    }
}
