/*
 * Finds the width, height, frame rate and length of a video file and caches the result per path.
 * GetStatus runs all of its work synchronously on the application dispatcher thread. It first
 * builds a DirectShow graph (source filter, ARGB32 sample grabber, null renderer) and reads the
 * connected VideoInfoHeader, then falls back to IBasicVideo. If any value is still zero, it opens
 * the file through MCI and fills in only the missing values. Length is kept in 100-ns units
 * throughout. Every existing file ends up with a dictionary entry, even an all-zero one, and that
 * entry is reused until RefreshStatus removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using WPFMediaKit.DirectShow.Interop;

namespace YukkuriMovieMaker_v3
{
    public static class VideoStatusManager
    {
        /// <summary>
        /// Keyed by the exact path string; an entry is written after the first probe of any
        /// existing file, whatever it found.
        /// </summary>
        static Dictionary<string, VideoStatus> statusDic = new Dictionary<string, VideoStatus>();
        
        /// <summary>
        /// 動画ファイルの情報を取得する。
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static VideoStatus GetStatus(string filePath)
        {
            // Every step, including reading and writing statusDic, runs inside this one
            // synchronous Invoke, so the caller blocks until the result is ready.
            return (VideoStatus)Application.Current.Dispatcher.Invoke(new Func<VideoStatus>(() => {
                // A missing file returns a zeroed status without touching the cache, so a file
                // that appears later is still probed.
                if (!File.Exists(filePath))
                {
                    return new VideoStatus()
                    {
                        Width = 0,
                        Heignt = 0,
                        FPS = 0,
                    };
                }

                if (statusDic.ContainsKey(filePath))
                {
                    //保存してあった値を使用する
                    return statusDic[filePath];
                }


                double width = 0;
                double height = 0;
                double fps = 0;
                long length = 0;
                IGraphBuilder graph = null;
                ISampleGrabber grabber = null;
                IBaseFilter renderer = null;
                IBaseFilter sourceFilter = null;
                try
                {
                    // Each COM object is held in a local so the outer finally can release whatever
                    // was created before any failure.
                    graph = (IGraphBuilder)new FilterGraph();
                    graph.AddSourceFilter(filePath, "SourceFilter", out sourceFilter);

                    grabber = (ISampleGrabber)new SampleGrabber();
                    {
                        // Asking for ARGB32 video with a VideoInfo format makes the graph insert a
                        // decoder between the source and the grabber, so the header read later
                        // describes decoded frames.
                        AMMediaType mediaType = new AMMediaType();
                        mediaType.majorType = MediaType.Video;
                        mediaType.subType = MediaSubType.ARGB32;
                        mediaType.formatType = FormatType.VideoInfo;

                        try
                        {
                            grabber.SetMediaType(mediaType);
                        }
                        finally
                        {
                            DsUtils.FreeAMMediaType(mediaType);
                        }
                    }
                    grabber.SetBufferSamples(true);

                    graph.AddFilter((IBaseFilter)grabber, "SampleGrabber");
                    var outPin = DsFindPin.ByDirection(sourceFilter, PinDirection.Output, 0);
                    var inPin = DsFindPin.ByDirection((IBaseFilter)grabber, PinDirection.Input, 0);
                    // A failed connection is swallowed; the readings below then come out zero,
                    // which triggers the fallbacks.
                    try
                    {
                        graph.Connect(outPin, inPin);
                    }
                    catch { }
                    if (outPin != null)
                    {
                        // Pins are released here because outPin and inPin are reassigned for the
                        // second connection.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outPin);
                    }
                    if (inPin != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(inPin);
                    }

                    // The null renderer completes the graph without showing any window.
                    renderer = (IBaseFilter)new NullRenderer();

                    graph.AddFilter(renderer, "Renderer");
                    outPin = DsFindPin.ByDirection((IBaseFilter)grabber, PinDirection.Output, 0);
                    inPin = DsFindPin.ByDirection(renderer, PinDirection.Input, 0);
                    try
                    {
                        graph.Connect(outPin, inPin);
                    }
                    catch { }
                    if (outPin != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outPin);
                    }
                    if (inPin != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(inPin);
                    }

                    AMMediaType media = new AMMediaType();
                    try
                    {
                        // This reads the media type that was actually negotiated, not the one
                        // requested, so the dimensions are those of the real stream.
                        grabber.GetConnectedMediaType(media);
                        var header = (VideoInfoHeader)System.Runtime.InteropServices.Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
                        if (header != null && graph != null)
                        {
                            try 
                            {
                                width = header.BmiHeader.Width;
                                height = header.BmiHeader.Height;

                                // AvgTimePerFrame is in 100-ns units, so 333667 gives 10000000 /
                                // 333667 ≈ 29.97 fps; zero is skipped to avoid dividing by zero.
                                if (header.AvgTimePerFrame != 0)
                                    fps = 10000000.0 / header.AvgTimePerFrame;

                                ((IMediaSeeking)graph).GetDuration(out length);
                            }
                            catch { }
                        }

                        // Any single zero value sends the code into both fallbacks, but each
                        // fallback only overwrites values that are still zero.
                        if(width == 0 || height == 0 || length == 0 || fps == 0)
                        {
                            if (graph != null)
                            {
                                try
                                {
                                    ((IBasicVideo)graph).get_VideoWidth(out int w);
                                    ((IBasicVideo)graph).get_VideoHeight(out int h);
                                    ((IBasicVideo)graph).get_AvgTimePerFrame(out double avg);

                                    if(length == 0)
                                        ((IMediaSeeking)graph).GetDuration(out length);

                                    width = width == 0 ? w : width;
                                    height = height == 0 ? h : height;

                                    if(avg  != 0)
                                        fps = 1 / avg;
                                }
                                catch { }
                            }
                        }
                    }
                    finally
                    {
                        if (media != null)
                        {
                            DsUtils.FreeAMMediaType(media);
                        }
                    }
                }
                finally
                {
                    // Everything is released in reverse order of creation; filters that were never
                    // created stay null and are skipped.
                    if (renderer != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(renderer);
                    }
                    if (grabber != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(grabber);
                    }
                    if (sourceFilter != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sourceFilter);
                    }
                    if (graph != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(graph);
                    }
                }

                // MCI runs only after the graph is fully released, and only for the values
                // DirectShow could not provide.
                if (width == 0 || height == 0 || length == 0 || fps == 0)
                {
                    // MCI APIを使用して情報の取得を試みる
                    try
                    {
                        int openResult;

                        // Device types are tried in turn until one open returns 0; the last
                        // attempt lets MCI choose the device and its result is not checked.
                        string command = $"open \"{filePath}\" type Mpegvideo2 alias videoitem";
                        openResult = mciSendString(command, null, 0, IntPtr.Zero);
                        if (openResult != 0)
                        {
                            command = $"open \"{filePath}\" type Mpegvideo alias videoitem";
                            openResult = mciSendString(command, null, 0, IntPtr.Zero);
                            if (openResult != 0)
                            {
                                command = $"open \"{filePath}\" type AVIVideo alias videoitem";
                                openResult = mciSendString(command, null, 0, IntPtr.Zero);
                                if (openResult != 0)
                                {
                                    command = $"open \"{filePath}\" alias videoitem";
                                    mciSendString(command, null, 0, IntPtr.Zero);
                                }
                            }
                        }

                        // If no open succeeded, these status commands fail with a nonzero result,
                        // and the values they would fill stay zero.
                        if (fps == 0)
                        {
                            StringBuilder buff = new StringBuilder(128);
                            string cmd = "status videoitem nominal frame rate";

                            int result = mciSendString(cmd, buff, buff.Capacity, IntPtr.Zero);

                            if (result == 0)
                            {
                                // The nominal frame rate is reported in thousandths, so "16667"
                                // becomes 16.667 and rounds to 16.67; a reply that is not an
                                // integer throws, and the finally still closes the alias.
                                double nominalFps = int.Parse(buff.ToString()) / 1000.0;
                                // 16.67のはずが16.666666666666666
                                double rounded = Math.Round(nominalFps, 2, MidpointRounding.ToEven);
                                // A rate that rounds to zero is ignored, so fps stays zero rather
                                // than taking a useless value.
                                if (rounded > 0)
                                    fps = fps == 0 ? rounded : fps;
                            }
                        }

                        if (width == 0 || height == 0)
                        {
                            StringBuilder buff = new StringBuilder(128);

                            string cmd = "where videoitem source";
                            int result = mciSendString(cmd, buff, buff.Capacity, IntPtr.Zero);
                            if (result == 0)
                            {
                                // The source rectangle comes back as four space-separated numbers:
                                // left, top, width, height. For "0 0 1280 720", w is 1280 and h is
                                // 720.
                                string[] output = buff.ToString().Split(' ');
                                // Any other token count leaves width and height unchanged; a token
                                // that fails to parse gives 0 and so keeps its zero.
                                if (output.Length == 4)
                                {
                                    double w = 0;
                                    double h = 0;
                                    double.TryParse(output[2], out w);
                                    double.TryParse(output[3], out h);

                                    width = width == 0 ? w : width;
                                    height = height == 0 ? h : height;
                                }
                            }
                        }

                        if (length == 0)
                        {
                            StringBuilder buff = new StringBuilder(128);

                            // The time format must be set before asking for the length, or the
                            // length would come back in frames or another unit.
                            string cmd = "set videoitem format milliseconds";
                            mciSendString(cmd, null, 0, IntPtr.Zero);
                            cmd = "status videoitem length";
                            int result = mciSendString(cmd, buff, buff.Capacity, IntPtr.Zero);
                            if (result == 0)
                            {
                                long.TryParse(buff.ToString(), out var milliseconds);
                                // Milliseconds times 10000 gives 100-ns units, so 5000 ms becomes
                                // 50000000.
                                length = length == 0 ? milliseconds * 10000 : length;
                            }
                        }
                    }
                    finally
                    {
                        // The alias is always closed, even after a failed open, so a later call
                        // can reuse "videoitem".
                        string cmd = $"close videoitem";
                        mciSendString(cmd, null, 0, IntPtr.Zero);
                    }
                }

                // A single nonzero value is enough to keep the partial result; the others remain
                // zero.
                if (width != 0 || height != 0 || fps != 0 || length != 0)
                {
                    //初回以外は記録しておく値を使用するようにする
                    var status = new VideoStatus()
                    {
                        Width = width,
                        Heignt = height,
                        FPS = fps,
                        Length = TimelineUtil.NanoSecondsToTimeSpan(length)
                    };
                    // Assigning by indexer overwrites rather than adding, so a duplicate key
                    // cannot throw here.
                    statusDic[filePath] = status;

                    return status;
                }
                else
                {
                    var status = new VideoStatus()
                    {
                        Width = 0,
                        Heignt = 0,
                        FPS = 0,
                        Length = new TimeSpan(),                        
                    };
                    // An all-zero result is cached too, so a file nothing could read is not probed
                    // again until RefreshStatus is called.
                    statusDic[filePath] = status;
                    return status;
                }
            }));
        }

        /// <summary>
        /// 保存さえている情報をリフレッシュ（ファイルのパスが一致した場合のみ）
        /// </summary>
        /// <param name="path">ファイルのパス</param>
        public static void RefreshStatus(string path)
        {
            // RefreshStatus runs on the caller's thread, unlike GetStatus; removing a missing key
            // is a no-op.
            if (statusDic.ContainsKey(path))
            {
                statusDic.Remove(path);
            }
        }

        /// <summary>
        /// 低水準の取得度なので引数にstringBuilerを指定する。
        /// 0で成功。0以外でエラー
        /// </summary>
        /// <param name="command"></param>
        /// <param name="buffer"></param>
        /// <param name="bufferSize"></param>
        /// <param name="hwndCallback"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int mciSendString(string command,
            StringBuilder buffer, int bufferSize, IntPtr hwndCallback);

        /// <summary>
        /// エラーコードからエラー内容を表示する。
        /// エラーコードは大抵ネット上で公開されている情報だが
        /// この関数を使うと言葉で知ることが出来る。
        /// </summary>
        /// <param name="i1">モジュール番号</param>
        /// <param name="i2"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int mciGetErrorString(int i1, StringBuilder s2, int i2);
    }
}
