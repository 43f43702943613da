/*
 * Stores a model's feature and preprocessing settings as a fixed binary record and rebuilds them
 * from one. Write emits a signature, a length-prefixed window list, then the flags and threshold
 * in a fixed order, and Read consumes the same fields in the same order, so any field added to one
 * must be added to the other at the same position. Both leave the stream open and advance it past
 * the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BELRORIA.Fit.ML
{
    class ModelConfig
    {
        /// <summary>
        /// These ML_ settings are not part of the binary record, so a config returned by Read
        /// carries these initializer values.
        /// </summary>
        public int ML_Estimators { get; set; } = 450;
        public float ML_BaseScore { get; set; } = 0.0f;
        public int ML_TreeDepth { get; set; } =9 ;
        public string ML_Objective { get; set; } = "reg:logistic";
        public float ML_LowerInitialHRBy { get; set; } =0.4f;
        public float ML_LowerInitialHRForSec{ get; set; } = 30;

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

        public void Write(Stream stream)
        {
            // GetUpperBound(0) is Length minus one, so up to 255 windows pass, the most the count
            // byte can hold; an empty array gives -1 and a count of 0. Windows must be set first.
            if (Windows.GetUpperBound(0) > 254) throw new InvalidOperationException("Too many windows.");
            // leaveOpen is true, so the caller keeps ownership of the stream and can write more
            // after this record.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // The same 32-bit value is checked by Read to reject streams that do not start
                // with this record.
                writer.Write((uint)0xBEEF);
                writer.Write((byte)(Windows.GetUpperBound(0) + 1));
                for (int i = 0; i < Windows.Length; i++)
                    writer.Write(Windows[i]);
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
                // Each bool takes one byte and the float four, so the record is 23 + 2n bytes;
                // three windows give 4 + 1 + 6 + 11 + 4 + 3 = 29.
                writer.Write(DistanceThreshold);
                writer.Write(AdjustFrameWindows);
                writer.Write(AdjustPauseData);
                writer.Write(UseManualCalc);
            }
        }

        /// <summary>
        /// Returns a new instance, so fields outside the record keep their initializers.
        /// </summary>
        public static ModelConfig Read(Stream stream)
        {
            var ret = new ModelConfig();
            using (BinaryReader br = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // A mismatched signature throws before any field is read.
                if (br.ReadUInt32() != 0xBEEF) throw new Exception("Invalid model config signature.");
                // The count byte caps the list at 255 entries, matching the limit Write enforces.
                byte windowCount = br.ReadByte();
                List<ushort> windows = new List<ushort>();
                for (int i = 0; i < windowCount; i++)
                    windows.Add(br.ReadUInt16());
                ret.Windows = windows.ToArray();
                ret.UseWeight = br.ReadBoolean();
                ret.UseHeight = br.ReadBoolean();
                ret.UseSex = br.ReadBoolean();
                ret.UseBMI = br.ReadBoolean();
                ret.UseDistance = br.ReadBoolean();
                ret.PrefillWindows = br.ReadBoolean();
                ret.UseIncompleteWindows = br.ReadBoolean();
                ret.IncludeAngularAccel = br.ReadBoolean();
                ret.IncludeAngularVelocity = br.ReadBoolean();
                ret.IncludeLinearAccel = br.ReadBoolean();
                ret.IncludeLinearVelocity = br.ReadBoolean();
                ret.DistanceThreshold = br.ReadSingle();
                ret.AdjustFrameWindows = br.ReadBoolean();
                ret.AdjustPauseData = br.ReadBoolean();
                ret.UseManualCalc = br.ReadBoolean();
            }
            return ret;
        }
    }
}
