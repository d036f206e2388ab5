/*
 * Captures microphone audio through the Windows Voice Capture DMO with its echo canceller on a
 * background thread and queues it as floats for Read. Start launches Loop, which configures the
 * DMO through raw COM vtable calls and reports success or failure through a callback that releases
 * Start's wait. Loop pulls output into a hand-built IMediaBuffer every 10 ms, or at once when more
 * is waiting. It converts the output to floats and appends them under _lock to a capped queue that
 * Read drains. Stop clears _run and waits up to a second, and a thread still running is waited on
 * by the next Start.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixmero
{
    /// Microphone captured through the Windows Voice Capture DMO with its
    /// acoustic echo canceller.
    ///
    /// The DMO runs on its own background thread. Everything here is plain and
    /// blocking: pull buffers as fast as the DMO returns them, hand the samples
    /// to whoever asks.
    public sealed class WinAecMic
    {
        /// <summary>
        /// Receives status and error text from Loop and from Start's thread wrapper; the default
        /// discards it, so a caller assigns it to see why capture failed.
        /// </summary>
        public static Action<string> Log = _ => { };

        /// True when the echo canceller is actually doing its job.
        public bool AecEnabled { get; private set; }

        /// Sample rate of the samples.
        public int SampleRate { get; private set; }

        /// <summary>
        /// Stop leaves this set when the thread fails to end within a second, so that the next
        /// Start can wait for it.
        /// </summary>
        Thread _thread;
        /// <summary>
        /// Written on the caller's thread by Start and Stop and polled by Loop each pass; volatile
        /// so the loop sees the change without taking a lock.
        /// </summary>
        volatile bool _run;
        /// <summary>
        /// Guards _got, which Loop fills on the capture thread while Read drains it on the caller's
        /// thread.
        /// </summary>
        readonly object _lock = new object();

        public bool Start(int sampleRate)
        {
            // A loop that outlived Stop still uses _run and the buffers a new one would share: it ends first.
            if (_thread != null && !_thread.Join(5000)) return false;
            SampleRate = sampleRate;
            // ok is captured by both lambdas and written on the capture thread before ready is
            // set, so reading it after WaitOne sees Loop's report.
            var ready = new ManualResetEvent(false);
            var ok    = false;
            _run      = true;
            _thread   = new Thread(() =>
            {
                // The finally sets ready even when Loop throws past its own handler or never calls
                // started, so Start does not wait out the full timeout.
                try { Loop(sampleRate, r => { ok = r; ready.Set(); }); }
                catch (Exception e) { Log("[WinAecMic] " + e.Message); }
                finally { ready.Set(); }
            }) { IsBackground = true, Name = "WinAecMic" };
            _thread.Start();
            // A timeout leaves ok false, which is handled below as a failed start.
            ready.WaitOne(5000);
            AecEnabled = ok;
            if (!ok) Stop();            // failed to start — don't linger a held device thread
            return ok;
        }

        public void Stop()
        {
            _run = false;
            // The loop sees _run within one pass, usually 10 ms plus the duration of one
            // ProcessOutput call. One still running after a second is kept for Start to wait on.
            if (_thread != null && _thread.Join(1000)) _thread = null;
            // Cleared even when the thread is still running and _thread is kept.
            AecEnabled = false;
        }

        /// Everything captured since the last call, normalised to [-1, 1].
        public float[] Read()
        {
            lock (_lock)
            {
                // With nothing queued, the shared empty array is returned and nothing is
                // allocated.
                if (_got.Count == 0) return Array.Empty<float>();
                var r = _got.ToArray();
                _got.Clear();
                return r;
            }
        }

        /// <summary>
        /// Reads the object's vtable pointer from its first word, then the function pointer at the
        /// slot index, and wraps it as T. Slots follow interface declaration order, with IUnknown's
        /// three methods first: 0 is QueryInterface, 2 is Release, 22 is
        /// IMediaObject::ProcessOutput.
        /// </summary>
        static T Method<T>(IntPtr obj, int slot) where T : class
            => Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size),
                typeof(T)) as T;

        static void Check(int hr, string what)
        {
            // An HRESULT with the high bit set is negative as int; success codes such as S_FALSE
            // (1) pass through.
            if (hr < 0) throw new Exception($"{what}: 0x{hr:X8}");
        }

        [DllImport("ole32.dll")]
        static extern int CoInitializeEx(IntPtr reserved, uint mode);

        [DllImport("ole32.dll")]
        static extern void CoUninitialize();

        /// <summary>
        /// Loop passes context 1, CLSCTX_INPROC_SERVER.
        /// </summary>
        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint ctx, ref Guid iid, out IntPtr obj);

        // --------------------------------------------------------- media object

        static readonly Guid ClsidAec         = new Guid("745057C7-F353-4F2D-A7EE-58434477730E");
        static readonly Guid IidMediaObject   = new Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4");
        static readonly Guid IidPropertyStore = new Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");
        static readonly Guid IidMediaBuffer   = new Guid("59eff8b9-938c-4a26-82f2-95cb84cdc837");
        static readonly Guid IidUnknown       = new Guid("00000000-0000-0000-C000-000000000046");
        static readonly Guid AecProps         = new Guid("6f52c567-0360-4bd2-9617-ccbf1421c939");
        static readonly Guid MediaAudio       = new Guid("73647561-0000-0010-8000-00AA00389B71");
        static readonly Guid SubPcm           = new Guid("00000001-0000-0010-8000-00AA00389B71");
        static readonly Guid FormatWave       = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");

        // Hosted through our own IMediaBuffer.
        // 160000 = 10 s at 16 kHz, 5 s at 32 kHz.
        const int MaxQueued = 160000;
        /// <summary>
        /// Samples waiting for Read, oldest first, capped at MaxQueued.
        /// </summary>
        readonly System.Collections.Generic.List<float> _got =
            new System.Collections.Generic.List<float>();
        /// <summary>
        /// Property ids within the AecProps set, passed to SetProp.
        /// </summary>
        private const int PidSystemMode = 2, PidSourceMode = 3, PidDeviceIndexes = 4;
        const int SingleChannelAec = 0;                 // system processing mode
        const uint Incomplete      = 0x01000000;        // more output is waiting
        /// <summary>
        /// _bufObj is the object pointer handed to the DMO; its first word points at _bufTable, the
        /// vtable, and _data holds the sample bytes.
        /// </summary>
        IntPtr _data, _bufObj, _bufTable;
        /// <summary>
        /// Valid byte count, written by the DMO through SetLength and reset by Loop before each
        /// pass.
        /// </summary>
        int _length;
        /// <summary>
        /// Matches the samples array in Loop: 32000 bytes are exactly 16000 shorts.
        /// </summary>
        const int BufBytes = 32000;                     // 1 s at 16 kHz

        /// <summary>
        /// Keeps the delegates reachable, because the function pointers in _bufTable stay valid
        /// only while their delegates are not collected.
        /// </summary>
        Delegate[] _keep;

        /// <summary>
        /// The order of _keep must match the IMediaBuffer vtable: QueryInterface, AddRef, Release,
        /// SetLength, GetMaxLength, GetBufferAndLength.
        /// </summary>
        IntPtr MakeBuffer()
        {
            _data = Marshal.AllocHGlobal(BufBytes);
            QiFn query      = (IntPtr self, ref Guid iid, out IntPtr o) =>
            {
                if (iid == IidMediaBuffer || iid == IidUnknown) { o = self; return 0; }
                o = IntPtr.Zero;
                return unchecked((int)0x80004002);      // E_NOINTERFACE
            };
            // Counts are fixed at 1; the memory is freed by Loop's finally after the DMO is
            // released, not by Release.
            RefFn addRef    = _ => 1;
            RefFn release   = _ => 1;
            SetLengthFn set = (_,   n) => { _length = n; return 0; };
            GetMaxFn max    = (IntPtr self, out int m) => { m = BufBytes; return 0; };
            // Either out pointer may be null, and only the non-null ones are written.
            GetBufFn get    = (_, data, length) =>
            {
                if (data   != IntPtr.Zero) Marshal.WriteIntPtr(data, _data);
                if (length != IntPtr.Zero) Marshal.WriteInt32(length, _length);
                return 0;
            };
            _keep = new Delegate[] { query, addRef, release, set, max, get };
            _bufTable = Marshal.AllocHGlobal(IntPtr.Size * _keep.Length);
            for (int i = 0; i < _keep.Length; i++)
                Marshal.WriteIntPtr(_bufTable, i * IntPtr.Size,
                                    Marshal.GetFunctionPointerForDelegate(_keep[i]));
            _bufObj = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(_bufObj, _bufTable);
            return _bufObj;
        }

        /// <summary>
        /// Builds a PROPVARIANT in a zeroed 24-byte block, with the type tag at offset 0 and the
        /// value at offset 8, then calls IPropertyStore::SetValue, slot 6. For VT_BOOL, -1 becomes
        /// the 16-bit VARIANT_TRUE.
        /// </summary>
        static void SetProp(IntPtr store, int pid, short vt, int value)
        {
            var pv = Marshal.AllocHGlobal(24);          // PROPVARIANT
            try
            {
                for (int i = 0; i < 24; i += 4) Marshal.WriteInt32(pv, i, 0);
                Marshal.WriteInt16(pv, 0, vt);
                if (vt == 11) Marshal.WriteInt16(pv, 8, (short)value);  // VT_BOOL
                else          Marshal.WriteInt32(pv, 8, value);         // VT_I4
                var key = new PropertyKey { fmtid = AecProps, pid = pid };
                Check(Method<SetValueFn>(store, 6).Invoke(store, ref key, pv), $"свойство {pid}");
            }
            finally { Marshal.FreeHGlobal(pv); }
        }

        /// <summary>
        /// Setup runs in a fixed order: create the DMO, get its property store, set the properties,
        /// set the output type, allocate streaming resources. started(true) is called only after
        /// all of these succeed.
        /// </summary>
        void Loop(int rate, Action<bool> started)
        {
            CoInitializeEx(IntPtr.Zero, 0);             // multithreaded apartment
            IntPtr dmo = IntPtr.Zero, dmoStore = IntPtr.Zero, fmt = IntPtr.Zero;
            bool flowing = false;
            try
            {
                var cls = ClsidAec;
                var dmoIid = IidMediaObject;
                Check(CoCreateInstance(ref cls, IntPtr.Zero, 1, ref dmoIid, out dmo), "создать");

                var storeIid = IidPropertyStore;
                // The reference gained here is released in the finally, through slot 2.
                Check(Method<QiFn>(dmo, 0).Invoke(dmo, ref storeIid, out dmoStore), "свойства");

                // Source mode: the DMO opens the capture and render devices itself.
                SetProp(dmoStore, PidSourceMode,   11, -1);  // VARIANT_TRUE
                SetProp(dmoStore, PidSystemMode,   3,  SingleChannelAec);
                SetProp(dmoStore, PidDeviceIndexes,3,  -1);  // default devices

                // 16-bit mono uses 2 bytes per frame, so 16000 Hz gives 32000 bytes per second.
                var wfx = new WaveFormatEx { wFormatTag = 1, nChannels = 1,
                    nSamplesPerSec = rate, nAvgBytesPerSec = rate * 2,
                    nBlockAlign = 2, wBitsPerSample = 16 };
                fmt = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WaveFormatEx)));
                Marshal.StructureToPtr(wfx, fmt, false);
                var pcm = new DmoMediaType {
                    majortype = MediaAudio, subtype = SubPcm, bFixedSizeSamples = 1,
                    formattype = FormatWave, cbFormat = Marshal.SizeOf(typeof(WaveFormatEx)),
                    pbFormat = fmt };
                // IMediaObject::SetOutputType, slot 9, on stream 0 with flags 0.
                Check(Method<SetTypeFn>(dmo, 9).Invoke(dmo, 0, ref pcm, 0), "формат");

                // AllocateStreamingResources; flowing records that FreeStreamingResources must run
                // in the finally.
                Check(Method<PlainFn>(dmo, 18).Invoke(dmo), "запуск");
                flowing = true;

                // Fetched once and reused on every pass.
                var process   = Method<ProcessOutputFn>(dmo, 22);
                var outBuffers = new OutputBuffer[1];
                outBuffers[0].pBuffer = MakeBuffer();

                started(true);
                Log($"[WinAecMic] эхоподавитель Windows работает, {rate} Гц");

                var samples = new short[16000];                 // 1 s

                while (_run)
                {
                    // Reset so that a pass producing no data leaves 0 rather than the previous
                    // count.
                    _length = 0;
                    outBuffers[0].dwStatus = 0;
                    // Flags 0 and a single buffer; the overall status out value is discarded.
                    int hr = process.Invoke(dmo, 0, 1, outBuffers, out _);
                    Check(hr, "чтение");

                    // hr 1 is S_FALSE, meaning no output was produced this pass.
                    if (hr != 1 && _length > 0)
                    {
                        // Bytes become 16-bit samples: 320 bytes give 160 samples, 10 ms at 16
                        // kHz.
                        int n = _length / 2;
                        Marshal.Copy(_data, samples, 0, n);
                        lock (_lock)
                        {
                            // Dividing by 32768 maps -32768 to -1 and 32767 to about 0.99997.
                            for (int i = 0; i < n; i++) _got.Add(samples[i] / 32768f);
                            // The oldest samples are dropped first: at 160480 queued, the first
                            // 480 go.
                            if (_got.Count > MaxQueued)
                                _got.RemoveRange(0, _got.Count - MaxQueued);
                        }
                        // More samples already waiting — keep pulling without sleeping.
                        if ((outBuffers[0].dwStatus & Incomplete) != 0) continue;
                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                // Reached both for setup failures and for a failed read inside the loop, and
                // AecEnabled is cleared in either case.
                Log("[WinAecMic] не завёлся: " + e.Message);
                AecEnabled = false;
                started(false);
            }
            finally
            {
                // Streaming resources are freed first, then both references are released, then the
                // memory the DMO pointed at is freed. CoUninitialize comes last.
                if (flowing) Method<PlainFn>(dmo, 19).Invoke(dmo);
                if (dmoStore != IntPtr.Zero) Method<RefFn>(dmoStore, 2).Invoke(dmoStore);
                if (dmo      != IntPtr.Zero) Method<RefFn>(dmo, 2).Invoke(dmo);
                if (fmt      != IntPtr.Zero) Marshal.FreeCoTaskMem(fmt);
                if (_data     != IntPtr.Zero) Marshal.FreeHGlobal(_data);
                if (_bufTable != IntPtr.Zero) Marshal.FreeHGlobal(_bufTable);
                if (_bufObj   != IntPtr.Zero) Marshal.FreeHGlobal(_bufObj);
                // Zeroed so the next run begins with no stale pointers.
                _data = _bufTable = _bufObj = IntPtr.Zero;
                CoUninitialize();
            }
        }

        // --------------------------------------------------------- interop types

        struct DmoMediaType
        {
            /// <summary>
            /// Mirrors DMO_MEDIA_TYPE in field order; pUnk is left null.
            /// </summary>
            public Guid majortype;
            public Guid subtype;
            public int bFixedSizeSamples;
            public int bTemporalCompression;
            public int lSampleSize;
            public Guid formattype;
            public IntPtr pUnk;
            public int cbFormat;
            public IntPtr pbFormat;
        }

        struct OutputBuffer
        {
            /// <summary>
            /// Mirrors DMO_OUTPUT_DATA_BUFFER; the DMO writes dwStatus back, where Loop tests the
            /// Incomplete flag.
            /// </summary>
            public IntPtr pBuffer;
            public uint dwStatus;
            public long rtTimestamp;
            public long rtTimelength;
        }

        struct PropertyKey
        {
            /// <summary>
            /// Mirrors PROPERTYKEY: a property set id plus an id within it.
            /// </summary>
            public Guid fmtid;
            public int pid;
        }

        /// <summary>
        /// Pack 2 gives WAVEFORMATEX's 18-byte layout; cbSize 0 declares no extra bytes after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        struct WaveFormatEx
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }

        /// <summary>
        /// All delegates use StdCall, the calling convention of COM vtable methods.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetBufFn(IntPtr self, IntPtr data, IntPtr length);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetMaxFn(IntPtr self, out int max);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int PlainFn(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ProcessOutputFn(IntPtr self, int flags, int count,
                                     [In, Out] OutputBuffer[] buffers, out int status);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int QiFn(IntPtr self, ref Guid iid, out IntPtr obj);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int RefFn(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetLengthFn(IntPtr self, int length);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetTypeFn(IntPtr self, int stream, ref DmoMediaType type, int flags);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetValueFn(IntPtr self, ref PropertyKey key, IntPtr value);
    }
}
