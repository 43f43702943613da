/*
 * Holds a set of model and feature settings and can turn one part of them into a compact binary
 * record and back. CallTest writes a fixed 32-bit marker, a one-byte window count, each window as
 * a 16-bit value, eleven flags, the distance threshold as a 4-byte float and three more flags.
 * SortTest reads the same fields in the same order into a fresh instance whose constructor has
 * already set the defaults. The model values (estimators, base score, tree depth, objective and
 * the two HR values) are never in the stream, so a read-back instance always has the constructor
 * defaults for them. Any added or reordered field must change both methods together.
 */
using biz.Annotations;
using biz.Descriptors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
namespace biz.Watchers
{
    internal class FilterParserWatcher
    {
        /// <summary>
        /// Not serialized; the constructor sets it to 450, and it can only be changed through the
        /// property afterward.
        /// </summary>
        private int _estimators;
        /// <summary>
        /// The constructor never assigns this and it is not in the stream, so it stays 0 unless it
        /// is set through the property.
        /// </summary>
        private float _baseScore;
        private int _treeDepth;
        private string _objective;
        private float _lowerInitialHRBy;
        private float _lowerInitialHRForSec;
        /// <summary>
        /// Null until it is set, because the constructor leaves it alone; CallTest needs it to be
        /// non-null and to hold at most 255 entries.
        /// </summary>
        private ushort[] _windows;
        private bool _useWeight;
        private bool _useHeight;
        private bool _useSex;
        private bool _useBMI;
        private bool _useDistance;
        private bool _prefillWindows;
        /// <summary>
        /// Fields from here through _useManualCalc that the constructor does not set start as
        /// false; only the four motion flags and the two adjust flags default to true.
        /// </summary>
        private bool _useIncompleteWindows;
        private bool _includeAngularAccel;
        private bool _includeAngularVelocity;
        private bool _includeLinearAccel;
        private bool _includeLinearVelocity;
        /// <summary>
        /// Written and read as a 4-byte float between the motion flags and the last three flags,
        /// which puts it at byte offset 20 + 2n for n windows.
        /// </summary>
        private float _distanceThreshold;
        private bool _adjustFrameWindows;
        private bool _adjustPauseData;
        private bool _useManualCalc;
        /// <summary>
        /// The properties only read and store their fields; none of them checks ranges or nulls.
        /// </summary>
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
        /// The setter stores the array reference it is given, so later changes to that array show
        /// up in the next CallTest.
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
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CallTest(Stream setup)
        {
            // Checks the length through the upper bound so that the count fits in one byte: 255
            // entries give an upper bound of 254 and pass, and 256 entries give 255 and throw. A
            // null Windows fails here before anything is written.
            if (Windows.GetUpperBound(0) > 254)
            {
                throw new InvalidOperationException(BaseInitializerAnnotation.ReadTest(2154));
            }
            // leaveOpen keeps the caller's stream usable after the writer is disposed, so more
            // data can follow the record in the same stream.
            using (BinaryWriter binaryWriter = new BinaryWriter(setup, Encoding.UTF8, leaveOpen: true))
            {
                // SortTest checks this marker first and rejects any stream that does not begin
                // with it.
                binaryWriter.Write(48879u);
                // Upper bound plus one is the length: an empty array has upper bound -1, so the
                // count is 0 and no window values follow.
                binaryWriter.Write((byte)(Windows.GetUpperBound(0) + 1));
                ushort[] windows = Windows;
                for (int i = 0; i < windows.Length; i++)
                {
                    // Each window takes two bytes. With three windows the whole record is 4 + 1 +
                    // 6 + 11 + 4 + 3 = 29 bytes, or 23 + 2n in general.
                    binaryWriter.Write(windows[i]);
                }
                // Each flag takes one byte. The order of these writes is the layout itself, and
                // SortTest reads them back by position only.
                binaryWriter.Write(UseWeight);
                binaryWriter.Write(UseHeight);
                binaryWriter.Write(UseSex);
                binaryWriter.Write(UseBMI);
                binaryWriter.Write(UseDistance);
                binaryWriter.Write(PrefillWindows);
                binaryWriter.Write(UseIncompleteWindows);
                binaryWriter.Write(IncludeAngularAccel);
                binaryWriter.Write(IncludeAngularVelocity);
                binaryWriter.Write(IncludeLinearAccel);
                binaryWriter.Write(IncludeLinearVelocity);
                // The float sits between the motion flags and the adjust flags. Moving it shifts
                // every later field for readers.
                binaryWriter.Write(DistanceThreshold);
                binaryWriter.Write(AdjustFrameWindows);
                binaryWriter.Write(AdjustPauseData);
                // The writer is disposed at the end of the using block and flushes there; the
                // stream position is left just past this last byte.
                binaryWriter.Write(UseManualCalc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FilterParserWatcher SortTest(Stream value)
        {
            FilterParserWatcher filterParserWatcher = new FilterParserWatcher();
            using (BinaryReader binaryReader = new BinaryReader(value, Encoding.UTF8, leaveOpen: true))
            {
                // A wrong marker throws before anything else is read, so no settings are taken
                // from foreign data. A stream that ends early makes the reader throw an
                // end-of-stream exception at whichever read runs out.
                if (binaryReader.ReadUInt32() != 48879)
                {
                    throw new Exception(BaseInitializerAnnotation.ReadTest(2224));
                }
                // A byte limits the count to 0 through 255, the same range that CallTest enforces
                // on write.
                byte count = binaryReader.ReadByte();
                List<ushort> list = new List<ushort>();
                for (int i = 0; i < count; i++)
                {
                    // The windows are collected one by one and turned into a new array, so the
                    // returned instance does not share storage with the stream.
                    list.Add(binaryReader.ReadUInt16());
                }
                filterParserWatcher.Windows = list.ToArray();
                filterParserWatcher.UseWeight = binaryReader.ReadBoolean();
                filterParserWatcher.UseHeight = binaryReader.ReadBoolean();
                filterParserWatcher.UseSex = binaryReader.ReadBoolean();
                filterParserWatcher.UseBMI = binaryReader.ReadBoolean();
                filterParserWatcher.UseDistance = binaryReader.ReadBoolean();
                filterParserWatcher.PrefillWindows = binaryReader.ReadBoolean();
                filterParserWatcher.UseIncompleteWindows = binaryReader.ReadBoolean();
                filterParserWatcher.IncludeAngularAccel = binaryReader.ReadBoolean();
                filterParserWatcher.IncludeAngularVelocity = binaryReader.ReadBoolean();
                filterParserWatcher.IncludeLinearAccel = binaryReader.ReadBoolean();
                filterParserWatcher.IncludeLinearVelocity = binaryReader.ReadBoolean();
                // Must stay in the same place as the float write in CallTest, or every field after
                // it is read from the wrong bytes.
                filterParserWatcher.DistanceThreshold = binaryReader.ReadSingle();
                filterParserWatcher.AdjustFrameWindows = binaryReader.ReadBoolean();
                filterParserWatcher.AdjustPauseData = binaryReader.ReadBoolean();
                filterParserWatcher.UseManualCalc = binaryReader.ReadBoolean();
            }
            // The stream is left open and positioned just after the record, so a caller can read
            // whatever follows it.
            return filterParserWatcher;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FilterParserWatcher()
        {
            // This call runs before any default is assigned.
            CollectionReponseDescriptor.CancelRole();
            // These defaults also act as the values for every model setting after SortTest,
            // because those settings are never in the stream.
            _estimators = 450;
            _treeDepth = 9;
            _objective = BaseInitializerAnnotation.ReadTest(400);
            _lowerInitialHRBy = 0.4f;
            _lowerInitialHRForSec = 30f;
            // The four motion flags default to true and the other feature flags stay false, so a
            // new instance includes all motion values but no body measures or distance.
            _includeAngularAccel = true;
            _includeAngularVelocity = true;
            _includeLinearAccel = true;
            _includeLinearVelocity = true;
            // DistanceThreshold defaults to 1.2, and SortTest overwrites it with the value from
            // the stream.
            _distanceThreshold = 1.2f;
            _adjustFrameWindows = true;
            // Windows is not assigned here, so a new instance must have its windows set before
            // CallTest is called.
            _adjustPauseData = true;
        }
    }
}
