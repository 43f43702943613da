using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BELRORIA.Fit.ML.Composer;

namespace BELRORIA.Fit.ML.Strategies
{
    internal class ValueIndexerStrategy
    {
        private byte[] _Predicate;

        private byte[] _Decorator;

        private static byte[] producer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ValueIndexerStrategy()
        {
            producer = new byte[] { };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ValueIndexerStrategy()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CountConfiguration()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Thread(typeof(Thread.Setter<Object>[]))]
        internal static string CalcTag(int valuePosition)
        {
            // An empty buffer means nothing is decoded yet, so the resource is read and decoded
            // once and kept in the static field. A resource that decodes to zero bytes is reread
            // on every call.
            if (producer.Length == 0)
            {
                using (var dinamicTask = new BinaryReader(typeof(ValueIndexerStrategy).GetTypeInfo().Assembly.GetManifestResourceStream("Worker.Pool")))
                {
                    dinamicTask.BaseStream.Position = 0;

                    byte[] _temp_in = dinamicTask.ReadBytes((int)dinamicTask.BaseStream.Length);

                    var distTask = new byte[32];

                    // Only the first array feeds the keystream; the 16-byte one is stored but
                    // never read by CompareTag.
                    producer = new ValueIndexerStrategy(distTask, new byte[16]).CompareTag(_temp_in);
                }
            }

            // Each entry is a 4-byte length prefix followed by that many bytes of UTF-16 text,
            // e.g. a prefix of 6 at offset 10 yields bytes 14 to 19, three chars. An offset whose
            // prefix runs past the buffer throws here, outside the catch below.
            int actionCount = BitConverter.ToInt32(producer, valuePosition);

            try
            {
                byte[] array = new byte[actionCount];
                Array.Copy(producer, valuePosition + 4, array, 0, actionCount);
                return Encoding.Unicode.GetString(array, 0, array.Length);
            }
            catch
            {
            }
            return "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ValueIndexerStrategy(byte[] task, byte[] vis)
        {
            this._Predicate = task;
            this._Decorator = vis;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] CompareTag(byte[] value)
        {
            if (value.Length == 0)
            {
                return new byte[0];
            }
            // The trailing 1 to 3 bytes form one extra partial word, added to tip below.
            int keyModelLength = value.Length % 4;

            int tip = value.Length / 4;
            byte[] _Buffer_Out = new byte[value.Length];

            int modelIndex = _Predicate.Length / 4;

            UInt32 firstVal = 0;
            UInt32 modelVal;
            UInt32 secondValue = 0;

            if (keyModelLength > 0)
            {
                tip++;
            }

            UInt32 b = 0;
            for (int i = 0; i < tip; i++)
            {
                // Key words repeat cyclically, so the key must hold at least 4 bytes or this
                // divides by zero.
                int _ki = i % modelIndex;
                int index = i * 4;

                b = (uint)(_ki * 4);
                modelVal = ((uint)_Predicate[b + 3] << 24)
                         | ((uint)_Predicate[b + 2] << 16)
                         | ((uint)_Predicate[b + 1] << 8)
                         | ((uint)_Predicate[b]);

                if (i == tip - 1 && keyModelLength > 0)
                {
                    secondValue = 0;

                    UInt32 rowT = 0xFF;

                    int pushTop = 0;

                    // Tail bytes are gathered from the end backwards, so tail bytes A,B become
                    // 0xBBAA. This matches the little-endian order used when writing them out.
                    for (int j = 0; j < keyModelLength; j++)
                    {
                        if (j > 0)
                        {
                            secondValue = (uint)(secondValue << 8);
                        }

                        secondValue = (uint)(secondValue | value[value.Length - (1 + j)]);

                    }

                    // firstVal carries over from word to word, so each keystream word depends on
                    // every earlier one. Decoding must start at byte 0; a slice cannot be decoded
                    // alone.
                    firstVal = firstVal + modelVal;

                    firstVal = firstVal + this.PushTag(firstVal);

                    // Output is input XOR keystream, so the same call both encodes and decodes.
                    UInt32 hashVal = (UInt32)(firstVal ^ secondValue);

                    for (int j = 0; j < keyModelLength; j++)
                    {
                        if (j > 0)
                        {
                            rowT = (uint)(rowT << 8);
                            pushTop = pushTop + 8;
                        }

                        _Buffer_Out[index + j] = (byte)((hashVal & rowT) >> pushTop);
                    }
                }
                else
                {
                    b = (uint)index;
                    secondValue = ((uint)value[b + 3] << 24)
                               | ((uint)value[b + 2] << 16)
                               | ((uint)value[b + 1] << 8)
                               | ((uint)value[b]);

                    firstVal = firstVal + modelVal;

                    firstVal = firstVal + this.PushTag(firstVal);

                    UInt32 hashVal = (UInt32)(firstVal ^ secondValue);

                    _Buffer_Out[index + 0] = (byte)((hashVal & 0x000000FF) >> 0);
                    _Buffer_Out[index + 1] = (byte)((hashVal & 0x0000FF00) >> 8);
                    _Buffer_Out[index + 2] = (byte)((hashVal & 0x00FF0000) >> 16);
                    _Buffer_Out[index + 3] = (byte)((hashVal & 0xFF000000) >> 24);
                }
            }

            return _Buffer_Out;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private UInt32 PushTag(UInt32 key_Y)
        {
            // Every value except key_Y is fixed, so the result depends only on key_Y. All
            // arithmetic relies on unchecked 32-bit wraparound.
            UInt32 vm1 = key_Y;

            UInt32 vm2 = 973202305u;
            Int32 vm3 = 668931134;
            UInt32 vm4 = 1582787682u;
            UInt32 vm5 = 1577548636u;
            UInt32 vm6 = 332884210u;

            ulong add = (ulong)(vm5 * 1313243236u) | 1;
            vm4 = (uint)((ulong)(vm4 * vm4) % add);

            ulong la = 1907532890u * vm5;

            // Keeps the modulo below from dividing by zero.
            if (la == 0)
            {
                la--;
            }

            UInt32 vm3b = (UInt32)((uint)(vm3 * vm3) % la);

            // The cast keeps only the low 32 bits of the 64-bit difference.
            vm2 = (uint)(18446744073207225482ul - vm4);

            ulong ml = (ulong)(vm4 * 183835789u) | 1;
            vm5 = (uint)((ulong)(vm5 * vm5) % ml);


            UInt32 key_X = ((vm6 >> 6) | (vm6 << 26)) ^ (UInt32)vm4;
            UInt32 key_T = (key_X & 0x0F0F0F0F);
            vm6 = ((key_X & 0xF0F0F0F0) >> 4) | (key_T << 4);

            vm1 = vm1 ^ (vm1 << 3);

            vm1 = vm1 + vm2;

            vm1 = vm1 ^ (vm1 << 11);

            vm1 = vm1 + vm5;

            vm1 = vm1 ^ (vm1 >> 27);

            vm1 = vm1 + vm6;

            vm1 = ((((vm2) << 11) - vm4) ^ vm5) - vm1;


            return vm1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Thread(typeof(Thread.Setter<Object>[]))]
        internal static string LoginTag(string key)
        {
            "{11111-22222-50001-00000}".Trim();
            // Input must be Base64 of UTF-16 text. Malformed input throws instead of returning "".
            byte[] buf = Convert.FromBase64String(key);
            return Encoding.Unicode.GetString(buf, 0, buf.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Thread(typeof(Thread.Setter<Object>[]))]
        private static byte[] DestroyTag(byte[] reference)
        {
            // Uses the same key sizes as CalcTag, so it produces the same keystream.
            return new ValueIndexerStrategy(
                new byte[32],

                new byte[16]

            ).CompareTag(reference);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] VisitTag()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] ReflectTag()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool RestartWorker()
        {
            return SetupWorker() == null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SetupWorker()
        {
            return null;
        }


        internal class Thread : System.Attribute
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            [Thread(typeof(Thread.Setter<Object>[]))]
            public Thread(Object reference)
            {
            }
            internal class Setter<T>
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                public Setter()
                {
                    RequestStructComp.IncludeConfiguration();


                }

                internal static Object SetConfiguration;

                [MethodImpl(MethodImplOptions.NoInlining)]
                internal static bool RegisterConfiguration()
                {
                    // The static field exists once per T, so this is true until that closed type's
                    // field is assigned.
                    return Setter<T>.SetConfiguration == null;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                internal static object CollectConfiguration()
                {
                    return Setter<T>.SetConfiguration;
                }
            }
        }


    }

}
