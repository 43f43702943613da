/*
 * Holds the model and feature settings and writes or reads the feature part of them as a compact
 * binary record. ReadStub writes a format code, the window lengths and the feature flags in a
 * fixed order, and CallStub reads them back in that same order into a new Registry, so the two
 * must change together. The ML_ training settings are not part of the record, and a loaded
 * Registry keeps their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using biz.Exporters;

namespace biz.Exporters
{
    class Registry
    {
        public int ML_Estimators { get; set; } = 450;
        public float ML_BaseScore { get; set; } = 0f;
        public int ML_TreeDepth { get; set; } = 9;
        public string ML_Objective { get; set; } = "reg:squarederror";
        public float ML_LowerInitialHRBy { get; set; } = 0.4f;
        public float ML_LowerInitialHRForSec { get; set; } = 30;
        /// <summary>
        /// Each entry is written as one ushort, and the count must fit in a byte.
        /// </summary>
        public ushort[] Windows { get; set; }
        public bool UseWeight { get; set; }
        public bool UseHeight { get; set; }
        public bool UseSex { get; set; }
        public bool UseBMI { get; set; }
        public bool UseDistance { get; set; }
        public bool PrefillWindows { get; set; }
        public bool UseIncompleteWindows { get; set; }
        public bool IncludeAngularAccel { get; set; } = true;
        public bool IncludeAngularVelocity { get; set; } = true;
        public bool IncludeLinearAccel { get; set; } = true;
        public bool IncludeLinearVelocity { get; set; } = true;
        public float DistanceThreshold { get; set; } = 1.2f;
        public bool AdjustFrameWindows { get; set; } = true;
        public bool AdjustPauseData { get; set; } = true;
        public bool UseManualCalc { get; set; }

        // 0xDEAD at start of save means its the new format, w/o it, its the old one.
        public void ReadStub(Stream def)
        {
            // Windows must be set first, as a null array throws here; GetUpperBound(0) is Length -
            // 1, so this rejects more than 255 windows, the most a count byte can hold.
            if (Windows.GetUpperBound(0) > 254)
            {
                throw new InvalidOperationException("Cannot have more than 255 windows");
            }

            // leaveOpen true keeps the caller's stream open after the writer is disposed. The
            // record is 4 bytes of format code, a count byte, 2 bytes per window, 11 flag bytes, a
            // 4-byte float and 3 more flag bytes: 23 + 2n bytes, so 3 windows give 29.
            using (var writer = new BinaryWriter(def, Encoding.UTF8,true)) {
                writer.Write(0xDEADu); // format ID
                writer.Write((byte)(Windows.GetUpperBound(0) + 1));
                for (int i = 0; i < Windows.Length; ++i) {
                    var win = Windows[i];
                    writer.Write(win);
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
        /// <summary>
        /// Reads a record in the layout ReadStub writes, leaving the caller's stream open; a stream
        /// that ends early makes BinaryReader throw EndOfStreamException partway through.
        /// </summary>
        public static Registry CallStub(Stream value)
        {
            Registry result = new Registry();
            using (var reader = new BinaryReader(value,Encoding.UTF8,true)) {
                var format_code = reader.ReadUInt32();

                if (format_code != 0xDEAD)
                {
                    // old format is not supported
                    throw new Exception("Unknown model format!");
                }

                // A count of 0 gives an empty Windows array.
                byte win_count = reader.ReadByte();
                var win_list = new List<ushort>();
                for (int i = 0; i < win_count; ++i) {
                    win_list.Add(reader.ReadUInt16());
                }
                result.Windows = win_list.ToArray();

                // The flags must be read in the exact order they were written; swapping two would
                // silently give each the other's value.
                result.UseWeight = reader.ReadBoolean();
                result.UseHeight = reader.ReadBoolean();
                result.UseSex = reader.ReadBoolean();
                result.UseBMI = reader.ReadBoolean();
                result.UseDistance = reader.ReadBoolean();
                result.PrefillWindows = reader.ReadBoolean();
                result.UseIncompleteWindows = reader.ReadBoolean();
                result.IncludeAngularAccel = reader.ReadBoolean();
                result.IncludeAngularVelocity = reader.ReadBoolean();
                result.IncludeLinearAccel = reader.ReadBoolean();
                result.IncludeLinearVelocity = reader.ReadBoolean();
                result.DistanceThreshold = reader.ReadSingle();
                result.AdjustFrameWindows = reader.ReadBoolean();
                result.AdjustPauseData = reader.ReadBoolean();
                result.UseManualCalc = reader.ReadBoolean();
            }

            return result;
        }
    }
}
