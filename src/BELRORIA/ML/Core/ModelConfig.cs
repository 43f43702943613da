/*
 * Holds the model and feature settings, and saves or loads the feature part as a flat
 * little-endian binary record behind a magic number. WriteToStream and FromStream handle the
 * fields in the same order, and that order is the format. With n windows the record is 4 + 1 + 2n
 * + 11 + 4 + 3 = 23 + 2n bytes, e.g. 29 bytes for three windows. The ML_* settings are not part of
 * the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BELRORIA.ML.Core
{
    internal class ModelConfig
    {
        /// <summary>
        /// Written as the first four bytes and compared on load, so a stream in any other layout is
        /// rejected before any field is read.
        /// </summary>
        const uint Version = 0xBEEF;

        /// <summary>
        /// None of the ML_* properties is written or read by the stream methods, so after
        /// FromStream they keep their initializer values (ML_BaseScore stays 0).
        /// </summary>
        public float ML_BaseScore { get; set; }

        //ML Model Configuration
        public int ML_Estimators { get; set; } = 450;

        public int ML_TreeDepth { get; set; } = 9;

        public string ML_Objective { get; set; } = "reg:squarederror";

        public float ML_LowerInitialHRBy { get; set; } = 0.4f;

        public float ML_LowerInitialHRForSec { get; set; } = 30.0f;

        //Feature Configuration
        public ushort[] Windows { get; set; }

        public bool UseWeight { get; set; }

        public bool UseHeight { get; set; }

        public bool UseSex { get; set; }

        public bool UseBMI { get; set; }

        public bool UseDistance { get; set; }

        public bool PrefillWindows { get; set; }

        public bool UseIncompleteWindows { get; set; }

        public bool UseManualCalc { get; set; }

        public bool IncludeAngularAccel { get; set; } = true;
        public bool IncludeAngularVelocity { get; set; } = true;
        public bool IncludeLinearAccel { get; set; } = true;
        public bool IncludeLinearVelocity { get; set; } = true;
        public float DistanceThreshold { get; set; } = 1.2f;
        public bool AdjustFrameWindows { get; set; } = true;
        public bool AdjustPauseData { get; set; } = true;

        /**
         * ModelConfig file format
         * 
         * magic[uint32]
         * numOfWindows[byte]
         * windows[uint16]
         * UseWeight[bool]
         * UseHeight[bool]
         * UseSex[bool]
         * UseBMI[bool]
         * UseDistance[bool]
         * PrefillWindows[bool]
         * UseIncompleteWindows[bool]
         * IncludeAngularAccel[bool]
         * IncludeAngularVelocity[bool]
         * IncludeLinearAccel[bool]
         * IncludeLinearVelocity[bool]
         * DistanceThreshold[float]
         * AdjustFrameWindows[bool]
         * AdjustPauseData[bool]
         * UseManualCalc[bool]
         */
        public void WriteToStream(Stream s)
        {
            // GetUpperBound(0) is Length - 1, so this allows up to 255 windows, the most the
            // single count byte can hold. A null Windows throws here before anything is written.
            if (Windows.GetUpperBound(0) > 254)
                throw new InvalidOperationException("Cannot have more than 255 windows");

            // leaveOpen is true, so disposing the writer flushes it but leaves the caller's stream
            // open for further writes.
            using (var writer = new BinaryWriter(s, UTF8Encoding.UTF8, true))
            {
                writer.Write(Version);
                writer.Write((byte)(Windows.GetUpperBound(0) + 1));
                foreach (var window in Windows)
                {
                    writer.Write(window);
                }
                writer.Write(UseWeight);
                writer.Write(UseHeight);
                writer.Write(UseSex);
                writer.Write(UseBMI);
                writer.Write(UseDistance);
                writer.Write(PrefillWindows);
                writer.Write(UseIncompleteWindows);
                writer.Write(IncludeAngularAccel);
                writer.Write(IncludeAngularVelocity);
                writer.Write(IncludeLinearAccel);
                writer.Write(IncludeLinearVelocity);
                writer.Write(DistanceThreshold);
                writer.Write(AdjustFrameWindows);
                writer.Write(AdjustPauseData);
                writer.Write(UseManualCalc);
            }
        }

        public static ModelConfig FromStream(Stream s)
        {
            var config = new ModelConfig();
            // Fields must be read in exactly the order WriteToStream writes them, because there
            // are no tags. A stream that ends early makes BinaryReader throw EndOfStreamException
            // part way through.
            using (var reader = new BinaryReader(s, UTF8Encoding.UTF8, true))
            {
                // Only the leading value is checked. Apart from the window count, later fields are
                // trusted to be present in the expected order.
                if (reader.ReadUInt32() != Version) throw new Exception("Unknown model format!");

                byte numOfWindows = reader.ReadByte();
                List<ushort> windows = new List<ushort>();
                for (int i = 0; i < numOfWindows; i++)
                {
                    windows.Add(reader.ReadUInt16());
                }
                config.Windows = windows.ToArray();
                config.UseWeight = reader.ReadBoolean();
                config.UseHeight = reader.ReadBoolean();
                config.UseSex = reader.ReadBoolean();
                config.UseBMI = reader.ReadBoolean();
                config.UseDistance = reader.ReadBoolean();
                config.PrefillWindows = reader.ReadBoolean();
                config.UseIncompleteWindows = reader.ReadBoolean();
                config.IncludeAngularAccel = reader.ReadBoolean();
                config.IncludeAngularVelocity = reader.ReadBoolean();
                config.IncludeLinearAccel = reader.ReadBoolean();
                config.IncludeLinearVelocity = reader.ReadBoolean();
                config.DistanceThreshold = reader.ReadSingle();
                config.AdjustFrameWindows = reader.ReadBoolean();
                config.AdjustPauseData = reader.ReadBoolean();
                config.UseManualCalc = reader.ReadBoolean();
            }

            return config;
        }
    }
}
