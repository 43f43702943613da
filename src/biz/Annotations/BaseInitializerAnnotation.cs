namespace  biz.Annotations
{
    using System;
    using System.IO; 
    using System.Reflection;
    using System.Text;
    internal class BaseInitializerAnnotation
    {
        private static byte[] proxy;
        private byte[] producer;
        private byte[] _Page;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private BaseInitializerAnnotation()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [ ProductInitializerAnnotation(typeof(ProductInitializerAnnotation.FieldInitializerStructBuilder<object>[]))]
        internal static string ReadTest(int task_Position)
        {
            // The empty array set by the static constructor means "not loaded yet", so the whole
            // resource is decoded once and cached. An empty resource would be decoded again on
            // every call.
            if (proxy.Length == 0)
            {
                using (BinaryReader reader = new BinaryReader(typeof(BaseInitializerAnnotation).GetTypeInfo().Assembly.GetManifestResourceStream("Exporter.Authentication")))
                {
                    reader.BaseStream.Position = 0L;
                    // The stream length is cast to int, so the resource must stay under 2 GB. A
                    // missing resource gives a null stream, and the BinaryReader constructor
                    // throws.
                    byte[] update = reader.ReadBytes((int)reader.BaseStream.Length);
                    // placeholder key and vector
                    byte[] key = new byte[32];
                    byte[] vector = new byte[16];
                    proxy = new BaseInitializerAnnotation(key, vector).WriteTest(update);
                }
            }

            // Each entry is a 4-byte length in machine byte order followed by that many bytes of
            // UTF-16 text. For example, position 10 reads the length from bytes 10 to 13 and the
            // text from byte 14 on. A 3-character string stores a length of 6. This read is
            // outside the try, so a position without four bytes after it throws to the caller.
            int size = BitConverter.ToInt32(proxy, task_Position);
            try
            {
                byte[] payload = new byte[size];
                Array.Copy(proxy, task_Position + 4, payload, 0, size);
                return Encoding.Unicode.GetString(payload, 0, payload.Length);
            }
            catch
            {
                // A negative or too-large length fails inside the try and yields an empty string
                // instead of an exception.
                return "";
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private BaseInitializerAnnotation(byte[] instance, byte[] reg)
        {
            producer = instance;

            _Page = reg;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private byte[] WriteTest(byte[] param)
        {
            // The transform XORs 32-bit words with a running state, so applying it twice with the
            // same key restores the input.
            if (param.Length == 0) return new byte[0];

            int remainder = param.Length % 4;
            int cnt = param.Length / 4;
            byte[] result = new byte[param.Length];

            // The key is used as little-endian 32-bit words, cycled. A 32-byte key gives 8 words.
            // A key shorter than 4 bytes divides by zero here.
            int encKeyLeng = this.producer.Length / 4;

            uint dPre = 0;
            uint encTmp = 0;
            uint test = 0;

            if (remainder > 0)
                cnt += 1;

            uint encIndex = 0;

            for (int i = 0; i < cnt; i++)
            {
                int j = (i % encKeyLeng);
                int baseIndex = i * 4;
                encIndex = (uint)(j * 4);
                encTmp = ((uint)producer[encIndex + 3] << 24) | ((uint)producer[encIndex + 2] << 16) | ((uint)producer[encIndex + 1] << 8) | ((uint)producer[encIndex]);

                if (i == cnt - 1 && remainder > 0)
                {
                    test = 0;
                    uint msk = 0xFF;
                    int temp = 0;

                    for (int k = 0; k < remainder; k++)
                    {
                        if (k > 0)
                            test <<= 8;

                        // The tail bytes are read from the end backwards, so they form the same
                        // little-endian partial word as a full block. For length 10, the value is
                        // param[9] << 8 | param[8], written back to result[8] and result[9].
                        test |= param[param.Length - (1 + k)];
                    }

                    dPre += encTmp;
                    // The state carries over from word to word, so every word depends on all
                    // earlier ones. Data must be decoded from its start in one pass, never from an
                    // offset or in separate chunks.
                    dPre += CheckTest(dPre);

                    uint dTemp = dPre ^ test;

                    for (int k = 0; k < remainder; k++)
                    {
                        if (k > 0)
                        {
                            msk <<= 8;
                            temp += 8;
                        }

                        result[baseIndex + k] = (byte)((dTemp & msk) >> temp);
                    }
                }
                else
                {
                    encIndex = (uint)baseIndex;
                    test = ((uint)param[encIndex + 3] << 24) | ((uint)param[encIndex + 2] << 16) | ((uint)param[encIndex + 1] << 8) | ((uint)param[encIndex]);

                    dPre += encTmp;
                    dPre += CheckTest(dPre);

                    uint dTemp = dPre ^ test;

                    result[baseIndex] = (byte)(dTemp & 0xFF);
                    result[baseIndex + 1] = (byte)((dTemp & 0xFF00) >> 8);
                    result[baseIndex + 2] = (byte)((dTemp & 0xFF0000) >> 16);
                    result[baseIndex + 3] = (byte)((dTemp & 0xFF000000) >> 24);
                }
            }

            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PopRole()
        {
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private uint CheckTest(uint key_Z)
        {
            // The result depends only on key_Z; every other value below is rebuilt from fixed
            // constants on each call.
            uint source_OBJ = key_Z;


            uint int_K = 0x3A01E381;
            uint ti_Say = 0x5E576C62;
            uint int_Way = 0x5E077B5C;
            uint ti_k = 0x13D768F2;

            ulong id_J;


            id_J = int_Way * 0x4E468064;
            // Setting the low bit makes the modulus odd and nonzero, so the remainder can never
            // divide by zero.
            id_J = id_J | 1;
            ti_Say = (uint)(ti_Say * ti_Say % id_J);

            int_K = (uint)(18446744073207225482ul - ti_Say);

            ulong id_U;
            id_U = ti_Say * 0x0AF51C8Du;
            id_U = id_U | 1;
            int_Way = (uint)(int_Way * int_Way % id_U);



            uint tempX = (ti_k >> 6) | (ti_k << (32 - 6));
            tempX ^= ti_Say;
            uint temp1 = tempX & 0x0F0F0F0F;
            ti_k = ((tempX & 0xF0F0F0F0) >> 4) | (temp1 << 4);

            source_OBJ = (uint)(source_OBJ ^ (source_OBJ << 3));
            source_OBJ = (uint)(source_OBJ + int_K);
            source_OBJ = (uint)(source_OBJ ^ (source_OBJ << 11));
            source_OBJ = (uint)(source_OBJ + int_Way);
            source_OBJ = (uint)(source_OBJ ^ (source_OBJ >> 27));
            source_OBJ = (uint)(source_OBJ + ti_k);
            source_OBJ = (uint)((((int_K << 11) - ti_Say) ^ int_Way) - source_OBJ);

            return source_OBJ;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [ProductInitializerAnnotation(typeof(ProductInitializerAnnotation.FieldInitializerStructBuilder<object>[]))]
        internal static string ComputeTest(string task)
        {
            // Invalid Base64 throws a FormatException. An empty string returns an empty string.
            byte[] bus = Convert.FromBase64String(task);
            return Encoding.Unicode.GetString(bus, 0, bus.Length);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [ ProductInitializerAnnotation(typeof(ProductInitializerAnnotation.FieldInitializerStructBuilder<object>[]))]
        private static byte[] AssetTest(byte[] config)
        {
            // placeholder key and vector
            return (new BaseInitializerAnnotation
            (   new byte[32]
            ,   new byte[16]
            )).WriteTest(config);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private byte[] InvokeTest()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private byte[] ReflectTest()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool InstantiateExporter()
        {
            return null == null;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object PrintExporter()
        {
            return null;
        }

        internal class ProductInitializerAnnotation : Attribute
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            [ProductInitializerAnnotation(typeof(FieldInitializerStructBuilder<object>[]))]
            public ProductInitializerAnnotation(object first)
            {
            }
            internal class FieldInitializerStructBuilder<T>
            {
                internal static object ExcludeRole;

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public FieldInitializerStructBuilder()
                {
                    biz.Descriptors.CollectionReponseDescriptor.CancelRole();
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal static bool FlushRole()
                {
                    return FieldInitializerStructBuilder<T>.ExcludeRole == null;
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal static object CountRole()
                {
                    return FieldInitializerStructBuilder<T>.ExcludeRole;
                }
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static BaseInitializerAnnotation()
        {
            proxy = new byte[0];
        }
    }
}
