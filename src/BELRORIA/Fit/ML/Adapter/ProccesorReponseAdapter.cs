/*
 * Holds a set of model and feature-extraction settings and converts part of them to and from a
 * compact binary stream. AwakeTag writes a marker value, a one-byte window count, the windows as
 * 16-bit values, and then the feature flags and distance threshold in a fixed order. FindTag reads
 * the same fields back, in that order, into a fresh instance built by the constructor. The model
 * values (estimators, base score, tree depth, objective and the two initial-HR values) are not
 * part of the stream, so an instance read by FindTag keeps the constructor's values for them. A
 * static FillWorker slot holds one shared instance, which RateWorker tests for null and
 * CancelWorker returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BELRORIA.Fit.ML.Composer;
using BELRORIA.Fit.ML.Strategies;

namespace BELRORIA.Fit.ML.Adapter
{
    internal class ProccesorReponseAdapter
    {
        /// <summary>
        /// Model values: only the constructor and the ML_ properties touch these, and AwakeTag and
        /// FindTag leave them out.
        /// </summary>
        private int _estimators;
        private float _baseScore;
        private int _treeDepth;
        private string _objective;
        private float _lowerInitialHRBy;
        private float _lowerInitialHRForSec;
        /// <summary>
        /// Window lengths, each stored as 16 bits. AwakeTag needs this array to be non-null with at
        /// most 255 entries, because its count is written as a single byte.
        /// </summary>
        private ushort[] _windows;
        private bool _useWeight;
        private bool _useHeight;
        private bool _useSex;
        private bool _useBMI;
        private bool _useDistance;
        private bool _prefillWindows;
        private bool _useIncompleteWindows;
        private bool _includeAngularAccel;
        private bool _includeAngularVelocity;
        private bool _includeLinearAccel;
        private bool _includeLinearVelocity;
        /// <summary>
        /// Written and read as a 4-byte float between the two groups of flags, splitting the
        /// boolean run into 11 before and 3 after.
        /// </summary>
        private float _distanceThreshold;
        private bool _adjustFrameWindows;
        private bool _adjustPauseData;
        private bool _useManualCalc;
        /// <summary>
        /// Shared instance slot, read only through RateWorker and CancelWorker; while it is null,
        /// RateWorker returns true.
        /// </summary>
        internal static ProccesorReponseAdapter FillWorker;
        public int ML_Estimators
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _estimators;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_estimators = value;
			}
		}
        public float ML_BaseScore
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _baseScore;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_baseScore = value;
			}
		}
        public int ML_TreeDepth
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _treeDepth;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_treeDepth = value;
			}
		}
        public string ML_Objective
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _objective;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_objective = value;
			}
		}
        public float ML_LowerInitialHRBy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _lowerInitialHRBy;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_lowerInitialHRBy = value;
			}
		}
        public float ML_LowerInitialHRForSec
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _lowerInitialHRForSec;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_lowerInitialHRForSec = value;
			}
		}
        /// <summary>
        /// The setter keeps the array reference it is given, so later changes to that array show up
        /// in what AwakeTag writes.
        /// </summary>
        public ushort[] Windows
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _windows;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_windows = value;
			}
		}
        public bool UseWeight
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _useWeight;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_useWeight = value;
			}
		}
        public bool UseHeight
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _useHeight;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_useHeight = value;
			}
		}
        public bool UseSex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _useSex;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_useSex = value;
			}
		}
        public bool UseBMI
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _useBMI;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_useBMI = value;
			}
		}
        public bool UseDistance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _useDistance;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_useDistance = value;
			}
		}
        public bool PrefillWindows
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _prefillWindows;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_prefillWindows = value;
			}
		}
        public bool UseIncompleteWindows
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _useIncompleteWindows;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_useIncompleteWindows = value;
			}
		}
        public bool IncludeAngularAccel
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _includeAngularAccel;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_includeAngularAccel = value;
			}
		}
        public bool IncludeAngularVelocity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _includeAngularVelocity;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_includeAngularVelocity = value;
			}
		}
        public bool IncludeLinearAccel
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _includeLinearAccel;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_includeLinearAccel = value;
			}
		}
        public bool IncludeLinearVelocity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _includeLinearVelocity;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_includeLinearVelocity = value;
			}
		}
        public float DistanceThreshold
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _distanceThreshold;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_distanceThreshold = value;
			}
		}
        public bool AdjustFrameWindows
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _adjustFrameWindows;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_adjustFrameWindows = value;
			}
		}
        public bool AdjustPauseData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _adjustPauseData;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_adjustPauseData = value;
			}
		}
        public bool UseManualCalc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
				return _useManualCalc;
			}
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
				_useManualCalc = value;
			}
		}
        /// <summary>
        /// Writes the serialized settings to key and leaves the stream open for the caller, because
        /// the writer is built with leaveOpen set to true. The layout is 4 marker bytes, 1 count
        /// byte, 2 bytes per window, 11 one-byte flags, a 4-byte float and 3 more flags, so 23 + 2n
        /// bytes; three windows give 29 bytes. FindTag must read the fields in exactly this order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AwakeTag(Stream key)
        {
            ushort window;
            int index;
            ushort[] windows;
            // GetUpperBound(0) is the length minus one, so this rejects more than 255 windows,
            // which the single count byte could not hold. An empty array gives -1 and passes. A
            // null Windows fails here, before anything is written.
            if (Windows.GetUpperBound(0) > 254)
                throw new InvalidOperationException(ValueIndexerStrategy.CalcTag(2154));
            using (BinaryWriter writer = new BinaryWriter(key, Encoding.UTF8, true))
            {
                // Marker value that FindTag checks first; both methods must use the same constant.
                writer.Write(48879u);
                // The count byte equals the array length: an upper bound of 2 writes 3.
                writer.Write((byte)(Windows.GetUpperBound(0) + 1));
                windows = Windows;
                for (index = 0; index < windows.Length; index++)
                {
                    window = windows[index];
                    writer.Write(window);
                }
                // Each bool takes one byte, and the order of these eleven flags must match the
                // reads in FindTag.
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
                // The float sits between the flag groups, and moving it here or in FindTag would
                // shift every later field.
                writer.Write(DistanceThreshold);
                writer.Write(AdjustFrameWindows);
                writer.Write(AdjustPauseData);
                writer.Write(UseManualCalc);
            }
        }

        /// <summary>
        /// Builds a new instance through the constructor, so its defaults apply, then overwrites
        /// the windows, flags and threshold from setup; the stream stays open afterwards. A stream
        /// that ends early makes BinaryReader throw EndOfStreamException partway through, and no
        /// instance is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ProccesorReponseAdapter FindTag(Stream setup)
        {
            ProccesorReponseAdapter settings = new ProccesorReponseAdapter();
            using (BinaryReader reader = new BinaryReader(setup, Encoding.UTF8, true))
            {
                // A wrong marker stops the read before any field is taken, throwing a plain
                // Exception rather than the InvalidOperationException that AwakeTag uses.
                if (reader.ReadUInt32() != 48879u)
                {
                    throw new Exception(ValueIndexerStrategy.CalcTag(2224));
                }
                // The count byte limits the list to 0 to 255 windows. A count of 0 yields an empty
                // array, not null.
                byte count = reader.ReadByte();
                var windows = new List<ushort>();
                for (int i = 0; i < count; i++)
                {
                    windows.Add(reader.ReadUInt16());
                }
                settings.Windows = windows.ToArray();
                settings.UseWeight = reader.ReadBoolean();
                settings.UseHeight = reader.ReadBoolean();
                settings.UseSex = reader.ReadBoolean();
                settings.UseBMI = reader.ReadBoolean();
                settings.UseDistance = reader.ReadBoolean();
                settings.PrefillWindows = reader.ReadBoolean();
                settings.UseIncompleteWindows = reader.ReadBoolean();
                settings.IncludeAngularAccel = reader.ReadBoolean();
                settings.IncludeAngularVelocity = reader.ReadBoolean();
                settings.IncludeLinearAccel = reader.ReadBoolean();
                settings.IncludeLinearVelocity = reader.ReadBoolean();
                // Read at the same position AwakeTag wrote it, after the eleventh flag and before
                // the last three.
                settings.DistanceThreshold = reader.ReadSingle();
                settings.AdjustFrameWindows = reader.ReadBoolean();
                settings.AdjustPauseData = reader.ReadBoolean();
                settings.UseManualCalc = reader.ReadBoolean();
            }
            return settings;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProccesorReponseAdapter()
        {
            // Runs before any field default is set, on every construction, including each FindTag
            // call.
            RequestStructComp.IncludeConfiguration();
            // Defaults are 450 estimators, depth 9, a 0.4 lowering over 30, and a distance
            // threshold of 1.2. The four motion-feature flags and both adjust flags are on, while
            // the base score stays 0 and the Use*, prefill and manual-calc flags stay false.
            // Windows stays null, so AwakeTag on a fresh instance fails until Windows is set.
            _estimators = 450;
            _treeDepth = 9;
            _objective = ValueIndexerStrategy.CalcTag(400);
            _lowerInitialHRBy = 0.4f;
            _lowerInitialHRForSec = 30f;
            _includeAngularAccel
                 = true;
            _includeAngularVelocity = true;
            _includeLinearAccel = true;
            _includeLinearVelocity = true;
            _distanceThreshold = 1.2f;
            _adjustFrameWindows
                 = true;
            _adjustPauseData = true;
        }
        /// <summary>
        /// True while no shared instance has been stored in FillWorker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool RateWorker() => FillWorker == null;
        /// <summary>
        /// Returns the shared instance as stored, which may be null; check RateWorker before
        /// relying on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ProccesorReponseAdapter CancelWorker() => FillWorker;
    }
}
