// Stand-in for WPFMediaKit's DirectShow interop (WPFMediaKit.DirectShow.Interop): COM declarations of Windows' own
// DirectShow, as far as VideoStatusManager.cs uses them. Each interface lists its methods in vtable order up to the
// last one called; the two helpers at the end are written for what that file needs of them.
using System;
using System.Runtime.InteropServices;

namespace WPFMediaKit.DirectShow.Interop
{
    [ComImport, Guid("E436EBB3-524F-11CE-9F53-0020AF0BA770")]
    public class FilterGraph
    {
    }

    [ComImport, Guid("C1F400A0-3F08-11D3-9F0B-006008039E37")]
    public class SampleGrabber
    {
    }

    [ComImport, Guid("C1F400A4-3F08-11D3-9F0B-006008039E37")]
    public class NullRenderer
    {
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid ARGB32 = new Guid("773C9AC0-3274-11D0-B724-00AA006C1A01");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");
    }

    public enum PinDirection
    {
        Input,
        Output,
    }

    /// <summary>
    /// AM_MEDIA_TYPE
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    /// <summary>
    /// RECT
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// BITMAPINFOHEADER
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    /// <summary>
    /// VIDEOINFOHEADER
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [ComImport, Guid("56A86891-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
        [PreserveSig] int Connect(IPin pReceivePin, AMMediaType pmt);
        [PreserveSig] int ReceiveConnection(IPin pConnector, AMMediaType pmt);
        [PreserveSig] int Disconnect();
        [PreserveSig] int ConnectedTo(out IPin pPin);
        [PreserveSig] int ConnectionMediaType([Out] AMMediaType pmt);
        /// <summary>
        /// The library declares this with an out PinInfo structure; this stub takes a raw pointer.
        /// </summary>
        [PreserveSig] int QueryPinInfo(IntPtr pInfo);
        [PreserveSig] int QueryDirection(out PinDirection pPinDir);
    }

    [ComImport, Guid("56A86892-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPins
    {
        [PreserveSig] int Next(int cPins, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] ppPins, IntPtr pcFetched);
    }

    [ComImport, Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        // IPersist
        [PreserveSig] int GetClassID(out Guid pClassID);
        // IMediaFilter
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        [PreserveSig] int Run(long tStart);
        [PreserveSig] int GetState(int dwMilliSecsTimeout, out int State);
        /// <summary>
        /// The library passes an IReferenceClock here; this stub passes a raw pointer.
        /// </summary>
        [PreserveSig] int SetSyncSource(IntPtr pClock);
        [PreserveSig] int GetSyncSource(out IntPtr pClock);
        // IBaseFilter
        [PreserveSig] int EnumPins(out IEnumPins ppEnum);
    }

    [ComImport, Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
        // IFilterGraph
        [PreserveSig] int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig] int RemoveFilter(IBaseFilter pFilter);
        /// <summary>
        /// The library returns an IEnumFilters here; this stub returns a raw pointer.
        /// </summary>
        [PreserveSig] int EnumFilters(out IntPtr ppEnum);
        [PreserveSig] int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        [PreserveSig] int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt);
        [PreserveSig] int Reconnect(IPin ppin);
        [PreserveSig] int Disconnect(IPin ppin);
        [PreserveSig] int SetDefaultSyncSource();
        // IGraphBuilder
        [PreserveSig] int Connect(IPin ppinOut, IPin ppinIn);
        [PreserveSig] int Render(IPin ppinOut);
        [PreserveSig] int RenderFile([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
        [PreserveSig] int AddSourceFilter([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFileName, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    [ComImport, Guid("6B652FFF-11FE-4FCE-92AD-0266B5D7C78F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabber
    {
        [PreserveSig] int SetOneShot([MarshalAs(UnmanagedType.Bool)] bool OneShot);
        [PreserveSig] int SetMediaType([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pType);
        [PreserveSig] int GetConnectedMediaType([Out, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pType);
        [PreserveSig] int SetBufferSamples([MarshalAs(UnmanagedType.Bool)] bool BufferThem);
    }

    [ComImport, Guid("36B73880-C2C8-11CF-8B46-00805F6CEF60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSeeking
    {
        [PreserveSig] int GetCapabilities(out int pCapabilities);
        [PreserveSig] int CheckCapabilities(ref int pCapabilities);
        [PreserveSig] int IsFormatSupported(ref Guid pFormat);
        [PreserveSig] int QueryPreferredFormat(out Guid pFormat);
        [PreserveSig] int GetTimeFormat(out Guid pFormat);
        [PreserveSig] int IsUsingTimeFormat(ref Guid pFormat);
        [PreserveSig] int SetTimeFormat(ref Guid pFormat);
        [PreserveSig] int GetDuration(out long pDuration);
    }

    [ComImport, Guid("56A868B5-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBasicVideo
    {
        [PreserveSig] int get_AvgTimePerFrame(out double pAvgTimePerFrame);
        [PreserveSig] int get_BitRate(out int pBitRate);
        [PreserveSig] int get_BitErrorRate(out int pBitErrorRate);
        [PreserveSig] int get_VideoWidth(out int pVideoWidth);
        [PreserveSig] int get_VideoHeight(out int pVideoHeight);
    }

    public static class DsFindPin
    {
        /// <summary>
        /// The iIndex-th pin (from 0) of vSource going in direction vDir, or null when there is none. The other
        /// pins are released.
        /// </summary>
        public static IPin ByDirection(IBaseFilter vSource, PinDirection vDir, int iIndex)
        {
            // A failing EnumPins gives null in this stub, while the library throws an exception
            // for the HRESULT.
            if (vSource == null || vSource.EnumPins(out IEnumPins pins) != 0)
            {
                return null;
            }
            try
            {
                IPin[] pin = new IPin[1];
                // Next gives S_OK (0) while it hands out a pin.
                while (pins.Next(1, pin, IntPtr.Zero) == 0)
                {
                    // A pin whose QueryDirection fails is skipped in this stub, while the library
                    // throws.
                    if (pin[0].QueryDirection(out PinDirection dir) == 0 && dir == vDir)
                    {
                        if (iIndex == 0)
                        {
                            return pin[0];
                        }
                        iIndex--;
                    }
                    Marshal.ReleaseComObject(pin[0]);
                }
                return null;
            }
            finally
            {
                Marshal.ReleaseComObject(pins);
            }
        }
    }

    public static class DsUtils
    {
        /// <summary>
        /// Frees the format block and the pUnk reference a media type holds (FreeMediaType of the DirectShow base
        /// classes), leaving the type itself to the garbage collector.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            Marshal.FreeCoTaskMem(mediaType.formatPtr);
            if (mediaType.unkPtr != IntPtr.Zero)
            {
                Marshal.Release(mediaType.unkPtr);
            }
            mediaType.formatPtr = IntPtr.Zero;
            mediaType.formatSize = 0;
            mediaType.unkPtr = IntPtr.Zero;
        }
    }
}
