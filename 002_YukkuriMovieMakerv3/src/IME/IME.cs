using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace YukkuriMovieMaker_v3.IME
{
    /// <summary>
    /// ComImport binds methods by declaration order, so Open, Close, GetJMorphResult and
    /// GetMorphResult must stay in this order and unbroken, or calls reach the wrong native entry.
    /// </summary>
    [Guid("019F7152-E6DB-11D0-83C3-00C04FDDB82E")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFELanguage
    {
        /// <summary> 初期化処理 API </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        int Open();

        /// <summary> 終了処理 API </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        int Close();

        /// <summary> 解析処理 API (日本語のみ) </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        int GetJMorphResult(uint dwRequest, uint dwCMode, int cwchInput, [MarshalAs(UnmanagedType.LPWStr)]string pwchInput, IntPtr pfCInfo, out IntPtr ppResult);

        /// <summary> 解析処理 API </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        int GetMorphResult(uint dwRequest, uint dwCMode, int cwchInput, [MarshalAs(UnmanagedType.LPWStr)]string pwchInput, IntPtr pfCInfo, [Out]out IntPtr ppResult);
    }
    /// <summary>
    /// 解析結果を格納する構造体  
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 48)]
    public struct MorphResult
    {
        /// <summary> この構造の合計サイズ </summary>
        [FieldOffset(0)]
        public UInt32 Size;
        /// <summary> 出力データへのポインタ </summary>
        [FieldOffset(4)]
        public IntPtr PtrToOutputString;

        /// <summary> 出力データの個数 </summary>
        [FieldOffset(8)]
        public ushort OutputLength;

        /// <summary> 読みデータへのポインタ </summary>
        [FieldOffset(10)]
        public IntPtr PtrToReadingString;

        /// <summary> 読みデータの個数 </summary>
        [FieldOffset(14)]
        public ushort ReadingStringLength;

        /// <summary> 入力文字列ポジション配列へのポインタ </summary>
        [FieldOffset(16)]
        public IntPtr PtrToInputPosArray;

        /// <summary> 読み文字列の文字あたり出力数へのポインタ </summary>
        [FieldOffset(20)]
        public IntPtr PtrToOutputIdxWDDArray;

        /// <summary> 出力文字列の文字あたり読み数へのポインタ </summary>
        [FieldOffset(24)]
        public IntPtr PtrToReadingIdxWDDArray;

        /// <summary> モノルビ開始位置配列へのポインタ </summary>
        [FieldOffset(28)]
        public IntPtr PtrToMonoRubyPosArray;

        /// <summary> 単語単位データ構造体へのポインタ </summary>
        [FieldOffset(32)]
        public IntPtr PtrToWDDArray;

        /// <summary> 単語単位データ個数 </summary>
        [FieldOffset(36)]
        public Int32 WDDArrayLength;

        /// <summary> 内部使用へのポインタ </summary>
        [FieldOffset(40)]
        public IntPtr PtrToPrivateDataBuffer;

        /// <summary> メモリブロックのリンク </summary>
        [FieldOffset(44)]
        public IntPtr PtrToBlkBuffer;
    }

    /// <summary>
    /// 単語単位データ
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 20)]
    public struct WDD
    {
        /// <summary>
        /// Offsets and counts here are 16-bit positions into the output and reading strings of the
        /// owning MorphResult.
        /// </summary>
        [FieldOffset(0)]
        public ushort OffsetOfOutputString;

        [FieldOffset(2)]
        public ushort OffsetOfReadingString;

        [FieldOffset(4)]
        public ushort NumberOfPtchDisp;

        [FieldOffset(6)]
        public ushort NumberOfPtchRead;

        [FieldOffset(8)]
        public UInt32 Reserved;

        [FieldOffset(12)]
        public ushort PartOfSpeech;

        [FieldOffset(14)]
        public UInt32 Flag;

        [FieldOffset(16)]
        public IntPtr PtrToReserved;
    }
}
