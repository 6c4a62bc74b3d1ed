/*
 * Runs one analog output task on one board. Channels and timing are set first, then voltages or
 * raw codes are staged in a local ring of interleaved shorts. Start hands the first block to the
 * board and launches a feeder thread that sends later blocks. Writes made before Start replace the
 * staged data. Writes made after Start wait on events held in EventQueue until the ring has room,
 * and the feeder thread re-checks those events on every pass. Errors raised on the feeder thread
 * go into _threadException and are reported on the caller's thread by later ReportThreadExceptions
 * calls. Calls should come in this order: AddChannel and properties, writes, Start, more writes or
 * WaitUntilDone, then Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PELDATIX
{
    public sealed class PELDATIXAOTask
    {
        #region Declaration

        /// <summary>
        /// Every board call passes this handle's CardID. Start refuses to run while the handle's
        /// AOReserved flag is set. This task sets the flag while it runs and clears it in Stop or
        /// when the start call fails.
        /// </summary>
        private PELDATIXDevice _devHandle;
        /// <summary>
        /// True from a successful Start (or the first single-point write) until Stop. While it is
        /// set, channel edits throw, and writes that need a larger ring are refused.
        /// </summary>
        private bool _aoStarted;

        /// <summary>
        /// Holds interleaved short codes. Its sizes and counts are in elements, meaning samples per
        /// channel times channel count, which is why every per-channel figure divides by
        /// Channels.Count.
        /// </summary>
        private CircularBufferEx<short> _localBuffer;

        private Thread _thdWriteData;
        /// <summary>
        /// Ends the feeder thread's loop. Wait events read it: writers wake on it and WaitUntilDone
        /// finishes on it.
        /// </summary>
        private bool _taskDone;

        /// <summary>
        /// Signalled by the TaskDone setter when it is given true. Its condition reads the raw
        /// _taskDone field.
        /// </summary>
        private WaitEvent _waitUntilDoneEvent;

        /// <summary>
        /// ConfigContAO sets this false for Finite and true for the two continuous modes. It is
        /// then passed to UD_AO_AsyncDblBufferMode and to Start's initial write call.
        /// </summary>
        private bool _enableAODbfMode;
        private bool _enableAORetrigger;
        /// <summary>
        /// True only in ContinuousWrapping when the staged samples per channel are a block
        /// multiple. In that case the feeder thread sends nothing more after the first block.
        /// </summary>
        private bool _enableHardwareWrapping;
        /// <summary>
        /// Samples per channel in the first block given to the board. The feeder thread refills
        /// half of this size on each pass.
        /// </summary>
        private uint _AODoubleBuffSize;
        /// <summary>
        /// Board clock ticks between updates, computed in AOConfig as board clock divided by
        /// UpdateRate.
        /// </summary>
        private uint _AOScanInterval;
        private uint _AOSampleInterval;
        /// <summary>
        /// Half of the double buffer (0 or 1) that WriteBuffer tries first on its next call.
        /// </summary>
        private byte _aoWritebufIdx;
        /// <summary>
        /// Allocated by ConfigContAO with _AODoubleBuffSize times channel-count elements. Start
        /// dequeues the first block into it.
        /// </summary>
        private short[] _AOWriteBuffer;
        private int _samplesWrittenPerChannel;
        private bool _isUnderflow;
        /// <summary>
        /// Once this is set, UpdateRate and Start stop choosing the ring length, and Start instead
        /// enforces the 30720 minimum.
        /// </summary>
        private bool _bufferLenSetByUser;
        /// <summary>
        /// Collects exceptions thrown on the feeder thread so that public calls can report them on
        /// the caller's thread.
        /// </summary>
        private JYDriverThreadExceptionManager _threadException;

        /// <summary>
        /// The update rate actually used after rounding to a divisor of the board clock. Both the
        /// UpdateRate getter and ConfigContAO read it.
        /// </summary>
        private double _adjustedUpdateRate;
        /// <summary>
        /// Ring capacity in samples per channel. The write paths only ever raise it, and Start may
        /// reset it before it sizes the ring.
        /// </summary>
        private int _bufLenInSamples;

        /// <summary>
        /// Marked at the end of a successful Start and unmarked by Stop. Writers test it under its
        /// own lock to choose between staging data and waiting for space.
        /// </summary>
        private StatusLock _startedLock = new StatusLock();
        /// <summary>
        /// Held for the whole wait inside post-start writes, so only one writer at a time waits for
        /// ring space and enqueues.
        /// </summary>
        private object _waitLock = new object();
        #endregion

        #region property
        /// <summary>
        /// AOConfig reads this trigger's Type, Delay, Digital.Edge and ReTriggerCount.
        /// </summary>
        public AOTrigger Trigger { get; set; } = new AOTrigger(AOTriggerType.Immediate, 0, 0);

        /// <summary>
        /// 3 × 1024 × 10 = 30720. Start enforces this as the lowest buffer length a user may set
        /// and as the least number of staged elements for ContinuousNoWrapping.
        /// </summary>
        private readonly uint _firstWriteSamples = 3 * 1024 * 10;
        /// <summary>
        /// 2 × 1024 × 10 = 20480 samples per channel. It is the smallest double buffer used for
        /// ContinuousNoWrapping and the length that wrapping writes repeat their data up to.
        /// </summary>
        private readonly uint _doublebufferSizeMin = 2 * 1024 * 10;

        /// <summary>
        /// Setting this to true wakes WaitUntilDone. Setting it to false, as Start does, leaves the
        /// event untouched, and outside Single mode it also marks the task as started.
        /// </summary>
        private bool TaskDone
        {
            get { return this._taskDone; }
            set
            {
                this._taskDone = value;
                if (this._taskDone)
                {
                    this._waitUntilDoneEvent.Set();
                    return;
                }

                if (this.Mode != AOMode.Single)
                {
                    this._aoStarted = true;
                }
            }
        }

        /// <summary>
        /// Holds wait events of writers blocked on ring space. ActivateWaitEvents sets each event
        /// once its condition holds or the task is done, and requeues the rest.
        /// </summary>
        private Queue<WaitEvent> EventQueue { get; }

        public List<AOChannel> Channels { get; }

        public AOMode Mode { get; set; }

        /// <summary>
        /// Worked example with a board clock of 1,000,000 Hz: a request of 3000 gives 1,000,000 /
        /// round(333.33) = 1,000,000 / 333 ≈ 3003.0 Hz. The default ring length uses the unrounded
        /// request, so it becomes 30000.
        /// </summary>
        public double UpdateRate
        {
            get { return this._adjustedUpdateRate; }
            set
            {
                // Rounds the requested rate to the nearest exact divisor of the board clock. Unless
                // the caller set the buffer length, this also resets it to ten seconds of samples,
                // but Start recomputes it.
                this._adjustedUpdateRate = this._devHandle.BoardClkRate / Math.Round(this._devHandle.BoardClkRate / value);
                if (!this._bufferLenSetByUser)
                    this._bufLenInSamples = (int)(value * 10);
            }
        }

        public int SamplesToUpdate { get; set; }

        /// <summary>
        /// Setting this marks the length as user-chosen, even for 0. After that, Start requires at
        /// least 30720 and no longer picks its own length.
        /// </summary>
        public int BufLenInSamples
        {
            get { return this._bufLenInSamples; }
            set
            {
                this._bufferLenSetByUser = true;
                Interlocked.Exchange(ref this._bufLenInSamples, value);
            }
        }

        /// <summary>
        /// Free room in samples per channel. For example, a length of 102400 with 2 channels and
        /// 40000 queued elements gives 102400 − 20000 = 82400. Post-start writes wait until this
        /// reaches their block length.
        /// </summary>
        public int AvaliableLenInSamples
        {
            get { return this._bufLenInSamples - this._localBuffer.NumOfElement / this.Channels.Count; }
        }

        /// <summary>
        /// AOConfig reads this only in ContinuousWrapping when the staged data per channel is a
        /// block multiple. It treats the value as microseconds and converts it to board clock
        /// ticks.
        /// </summary>
        public double WrappingInterval { get; set; }

        public AOClockSource ClokSource { get; set; }

        public AOClockEdge ClockEdge { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Throws if no device handle is found for the board number. The number is cast to ushort
        /// first, so values above 65535 wrap around.
        /// </summary>
        public PELDATIXAOTask(int boardNum)
        {
            this._devHandle = PELDATIXDevice.GetInstance((ushort)boardNum);
            if (this._devHandle == null)
            {
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed,
                    "Initialization failed, please check board number or connection.");
            }

            // The default rate is assigned directly, so it skips the rounding done by the
            // UpdateRate setter.
            this._adjustedUpdateRate = 1000;
            this.Mode = AOMode.Finite;
            this.SamplesToUpdate = 1024;
            this.Channels = new List<AOChannel>();
            this.ClokSource = AOClockSource.Internal;
            this.ClockEdge = AOClockEdge.Rising;
            this.Trigger.Type = AOTriggerType.Immediate;
            this._bufLenInSamples = 0;
            this._localBuffer = new CircularBufferEx<short>();

            this._waitUntilDoneEvent = new WaitEvent(() => _taskDone);
            this.EventQueue = new Queue<WaitEvent>(8);
            this._bufferLenSetByUser = false;
            this._threadException = new JYDriverThreadExceptionManager();
        }
        #endregion

        #region Method

        #region 配置操作

        /// <summary>
        /// The range is checked before the id. An id of -1 replaces the whole list with every
        /// channel on the board. Any other valid id is appended, even if it is already present.
        /// List order sets the interleaving order of all written data and the channel order handed
        /// to the board.
        /// </summary>
        public void AddChannel(int chnId, double rangeLow, double rangeHigh)
        {
            if (this._aoStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
            }

            if (GetVendorRange(rangeLow, rangeHigh) < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }

            if (-1 == chnId)
            {
                this.Channels.Clear();
                var numOfAoChannel = this._devHandle.AOChannelCount;

                for (int i = 0; i < numOfAoChannel; i++)
                {
                    var channel = new AOChannel(i, rangeLow, rangeHigh);
                    this.Channels.Add(channel);
                }

                return;
            }

            if (chnId < 0 || chnId >= _devHandle.AOChannelCount)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }

            AOChannel cha = new AOChannel(chnId, rangeLow, rangeHigh);
            this.Channels.Add(cha);
        }

        /// <summary>
        /// Every id is checked before any is added, so one bad id adds none of them. An empty array
        /// makes Min/Max throw InvalidOperationException.
        /// </summary>
        public void AddChannel(int[] chnsId, double rangeLow, double rangeHigh)
        {
            if (this._aoStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
            }

            if (GetVendorRange(rangeLow, rangeHigh) < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }

            if (chnsId.Max() >= this._devHandle.AOChannelCount
                || chnsId.Min() < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Add Channels Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }

            foreach (var idx in chnsId)
            {
                AOChannel cha = new AOChannel(idx, rangeLow, rangeHigh);
                this.Channels.Add(cha);
            }
        }

        /// <summary>
        /// An id of -1 clears the list. Otherwise only the first entry with that id is removed, and
        /// an id not in the list throws.
        /// </summary>
        public void RemoveChannel(int chnId)
        {
            if (this._aoStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
            }

            if (-1 == chnId)
            {
                JYLog.Print(JYLogLevel.DEBUG, "Clear All AO Channels!");
                this.Channels.Clear();
                return;
            }

            int idx = this.Channels.FindIndex(t => t.ChannelID == chnId);
            if (idx >= 0)
            {
                this.Channels.RemoveAt(idx);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }
        }
        #endregion

        #region Write操作
        #region 写入数据

        /// <summary>
        /// 通道顺序为添加通道的顺序，浮点型
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="samplesToWrite"></param>
        /// <param name="timeout"></param>
        public unsafe void WriteData(IntPtr buf, int samplesToWrite, int timeout = -1)
        {
            // The pointer is read as doubles interleaved sample by sample, with element (sample j,
            // channel i) at offset i + j × channel count. The converted codes keep that same
            // layout.
            this._threadException.ReportThreadExceptions();
            // Two bytes per short code, interleaved by channel in the order the channels were
            // added. This unmanaged block is freed once WriteRawData has copied it.
            IntPtr pShortBuf = Marshal.AllocHGlobal(samplesToWrite * this.Channels.Count * 2);
            // Worked example of the conversion: 0 V gives 10/20 × 65535 = 32767.5, which truncates
            // to 32767, and adding −32768 gives −1. −10 V maps to −32768 and +10 V maps to 32767.
            for (int i = 0; i < this.Channels.Count; i++)
            {
                for (int j = 0; j < samplesToWrite; j++)
                {
                    //  Transfer range ±10V to 0～65535(0x0～0xFFFF)
                    var tempV = *((double*)buf + i + j * this.Channels.Count);
                    *((short*)pShortBuf + i + j * this.Channels.Count) = (short)((ushort)((tempV + 10) / 20 * UInt16.MaxValue) + short.MinValue);
                }
            }

            try
            {
                this.WriteRawData(pShortBuf, samplesToWrite, timeout);
            }
            finally
            {
                Marshal.FreeHGlobal(pShortBuf);
            }
            GC.Collect();
        }

        /// <summary>
        /// Each element is converted and the array keeps its shape. WriteRawData(short[,]) then
        /// reads the first dimension as samples and the second as channels.
        /// </summary>
        public void WriteData(double[,] buf, int timeout = -1)
        {
            this._threadException.ReportThreadExceptions();
            int numberOfChannels = buf.GetLength(0);
            int numberOfSamples = buf.GetLength(1);
            short[,] shortBuf = new short[buf.GetLength(0), buf.GetLength(1)];

            for (int i = 0; i < numberOfChannels; i++)
            {
                for (int j = 0; j < numberOfSamples; j++)
                {
                    //  Transfer range ±10V to 0～65535(0x0～0xFFFF)
                    shortBuf[i, j] = (short)((ushort)((buf[i, j] + 10) / 20 * UInt16.MaxValue) + short.MinValue);
                }
            }

            this.WriteRawData(shortBuf, timeout);
            shortBuf = null;
            GC.Collect();
        }

        /// <summary>
        /// The flat array is read as interleaved samples. Trailing elements that do not fill a
        /// whole sample across all channels are dropped by the integer division. With no channels,
        /// the division throws DivideByZeroException.
        /// </summary>
        public void WriteData(double[] buf, int timeout = -1)
        {
            this._threadException.ReportThreadExceptions();
            short[,] shortBuf = new short[buf.Length / this.Channels.Count, this.Channels.Count];

            for (int i = 0; i < buf.Length / this.Channels.Count; i++)
            {
                for (int j = 0; j < this.Channels.Count; j++)
                {
                    //  Transfer range ±10V to 0～65535(0x0～0xFFFF)
                    shortBuf[i, j] = (short)((ushort)((buf[i * this.Channels.Count + j] + 10) / 20 * UInt16.MaxValue) + short.MinValue);
                }
            }

            this.WriteRawData(shortBuf, timeout);
            shortBuf = null;
            GC.Collect();
        }

        #endregion

        #region 写入原始数据 

        /// <summary>
        /// 通道顺序为添加通道的顺序
        /// </summary>
        public unsafe void WriteRawData(IntPtr buf, int sampleToWrite, int timeout = -1)
        {
            // Single mode has no ring, so this call is refused there. Once the task has finished,
            // a write is refused if the ring has fewer than SamplesToUpdate free samples.
            if (this.Mode == AOMode.Single)
            {
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
            }

            if (this._taskDone
                && this.AvaliableLenInSamples < this.SamplesToUpdate)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
            }

            if (this.Mode == AOMode.Finite && this.SamplesToUpdate <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }

            IntPtr adjustBuf = IntPtr.Zero;
            int repeatedLength = 0;
            uint numAdjustedLength = 0;

            this._threadException.ReportThreadExceptions();
            switch (this.Mode)
            {
                case AOMode.Finite:
                    // Finite data is padded up to a block multiple by repeating the last sample of
                    // each channel. For example, 1000 samples with a block of 256 become 1024, and
                    // samples 1000–1023 copy sample 999.
                    numAdjustedLength = GetNearestOfMBlocksize((uint)sampleToWrite, this._devHandle.AODBFBlockSize);
                    adjustBuf = Marshal.AllocHGlobal((int)numAdjustedLength * this.Channels.Count * 2);

                    for (int i = 0; i < sampleToWrite; i++)
                    {
                        for (int j = 0; j < this.Channels.Count; j++)
                        {
                            *((short*)adjustBuf + i * this.Channels.Count + j) = *((short*)buf + i * this.Channels.Count + j);
                        }
                    }

                    for (int i = sampleToWrite; i < (int)numAdjustedLength; i++)
                    {
                        for (int j = 0; j < this.Channels.Count; j++)
                        {
                            *((short*)adjustBuf + i * this.Channels.Count + j) = *((short*)buf + (sampleToWrite - 1) * this.Channels.Count + j);
                        }
                    }

                    break;
                // No copy is made here; the caller's memory is queued directly and is not freed
                // later.
                case AOMode.ContinuousNoWrapping:
                    adjustBuf = buf;
                    numAdjustedLength = (uint)sampleToWrite;
                    break;
                case AOMode.ContinuousWrapping:
                    {
                        // Repeats the data until the total is a block multiple that is at least
                        // 20480, but it stops as soon as 20480 is reached. Worked example with a
                        // block of 512: 1000 samples repeat 21 times, giving 21000, which is not a
                        // multiple of 512. Data that is already a block multiple of at least 20480
                        // keeps times = 1 and is used as is.
                        int times = 1;
                        repeatedLength = sampleToWrite;
                        while (repeatedLength % this._devHandle.AODBFBlockSize != 0 || repeatedLength < this._doublebufferSizeMin)
                        {
                            times++;
                            repeatedLength += sampleToWrite;
                            if (repeatedLength >= this._doublebufferSizeMin)
                            {
                                break;
                            }
                        }

                        if (times > 1)
                        {
                            numAdjustedLength = (uint)(sampleToWrite * times);
                            // Copies are laid end to end, so each copy keeps the caller's channel
                            // interleaving.
                            adjustBuf = Marshal.AllocHGlobal(sampleToWrite * times * this.Channels.Count * 2);

                            for (int i = 0; i < times; i++)
                            {
                                for (int j = 0; j < sampleToWrite; j++)
                                {
                                    for (int nCh = 0; nCh < this.Channels.Count; nCh++)
                                    {
                                        *((short*)adjustBuf + (i * sampleToWrite + j) * this.Channels.Count + nCh) = (*((short*)buf + j * this.Channels.Count + nCh));
                                    }
                                }
                            }
                        }
                        else
                        {
                            adjustBuf = buf;
                            numAdjustedLength = (uint)sampleToWrite;
                        }
                        break;
                    }
                case AOMode.Single:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The padded or repeated copy made above is freed on every way out; the caller's own
            // buffer is not.
            try
            {
                // The local ring must hold at least one full adjusted write, so the buffer length
                // only grows here and never shrinks. A started task's ring keeps its size, so a
                // write larger than it is refused.
                if (adjustBuf != IntPtr.Zero && numAdjustedLength > this._bufLenInSamples)
                {
                    if (this._aoStarted)
                    {
                        throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
                    }
                    this._bufLenInSamples = (int)numAdjustedLength;
                }

                //  Mark and UnMark must called under lock protection
                lock (this._startedLock)
                {
                    // Wrapping data is fixed once Start has marked the task, so a later wrapping
                    // write throws instead of being queued.
                    if (this.Mode == AOMode.ContinuousWrapping
                        && _startedLock.Marked)
                    {
                        throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
                    }

                    //  时钟未启动，说明是第一次启动，先将数据写入本地缓冲
                    if (!this._startedLock.Marked
                        && !this._aoStarted)
                    {
                        // Expand Circular buffer if the size is ok.
                        if (this._localBuffer.BufferSize < this._bufLenInSamples * this.Channels.Count)
                        {
                            // Replacing the ring here is allowed only because nothing is running
                            // yet.
                            this._localBuffer.Dispose();
                            this._localBuffer = new CircularBufferEx<short>(this._bufLenInSamples * this.Channels.Count);
                        }
                        // Clearing first means each write made before Start discards what earlier
                        // writes staged. Only the last pre-start write is sent.
                        this._localBuffer.Clear();
                        this._localBuffer.Enqueue(adjustBuf, 0, (int)numAdjustedLength * this.Channels.Count);
                        JYLog.Print(JYLogLevel.DEBUG, "First Write {0} Samples...", numAdjustedLength);
                        return;
                    }
                }

                this._threadException.ReportThreadExceptions();

                //  这里必须保护,防止条件达成时但未调用WaitEnqueue等待，导致一直无法激活
                bool isTimeOut = false;
                lock (this._waitLock)
                {
                    // The condition captures this write's adjusted length. The event also fires
                    // when the task ends, so a writer is not left waiting after Stop.
                    var waitUntilAvailableEvent = new WaitEvent(() => TaskDone || AvaliableLenInSamples >= numAdjustedLength);
                    if (!waitUntilAvailableEvent.EnqueueWait(this.EventQueue, timeout))  //  return false if timeouted.
                    {
                        isTimeOut = true;
                    }

                    // The condition is checked again after waking or timing out. A finished task
                    // reports IncorrectCallOrder, and lack of room reports TimeOut, so nothing is
                    // queued in either case.
                    if (this.AvaliableLenInSamples < numAdjustedLength
                        || this.TaskDone)
                    {
                        JYLog.Print(JYLogLevel.ERROR, "写入失败，TaskDone={0}, isTimeout={1}", this.TaskDone, isTimeOut);
                        if (this.TaskDone)
                            throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
                        else
                            throw new JYDriverException(JYDriverExceptionPublic.TimeOut);
                    }

                    //提交数据
                    this._localBuffer.Enqueue(adjustBuf, 0, (int)numAdjustedLength * this.Channels.Count);
                    JYLog.Print(JYLogLevel.DEBUG, "{0}个通道，写入{1}个点到本地缓冲！", Channels.Count, numAdjustedLength);
                }

                GC.Collect();

                if (this._isUnderflow)
                {
                    this._isUnderflow = false;
                    JYLog.Print(JYLogLevel.ERROR, "Buffer UnderFlow! ");
                    throw new JYDriverException(JYDriverExceptionPublic.BufferDownflow);
                }
            }
            finally
            {
                if (adjustBuf != buf)
                {
                    Marshal.FreeHGlobal(adjustBuf);
                }
            }
        }

        /// <summary>
        /// The array is indexed [sample, channel]. It must have at least as many columns as
        /// channels, and in Finite mode at least SamplesToUpdate rows.
        /// </summary>
        public void WriteRawData(short[,] buf, int timeout = -1)
        {
            if (this.Mode == AOMode.Single)
            {
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
            }

            if (this._taskDone
                && this.AvaliableLenInSamples < this.SamplesToUpdate)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
            }
            if (this.Mode == AOMode.Finite
                && this.SamplesToUpdate <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }

            if (buf.GetLength(1) < this.Channels.Count
                || (this.Mode == AOMode.Finite
                && buf.GetLength(0) < this.SamplesToUpdate))
            {
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
            }

            short[,] adjustBuf = null;
            this._threadException.ReportThreadExceptions();
            switch (this.Mode)
            {
                case AOMode.Finite:
                    {
                        var samplesToWrite = buf.GetLength(0);
                        // Same padding as the pointer version: rows are rounded up to a block
                        // multiple and the extra rows repeat the last row.
                        uint numAdjustedLength = GetNearestOfMBlocksize((uint)samplesToWrite, this._devHandle.AODBFBlockSize);
                        adjustBuf = new short[numAdjustedLength, buf.GetLength(1)];
                        for (int i = 0; i < samplesToWrite; i++)
                        {
                            for (int j = 0; j < buf.GetLength(1); j++)
                            {
                                adjustBuf[i, j] = buf[i, j];
                            }
                        }

                        for (int i = samplesToWrite; i < numAdjustedLength; i++)
                        {
                            for (int j = 0; j < buf.GetLength(1); j++)
                            {
                                adjustBuf[i, j] = buf[samplesToWrite - 1, j];
                            }
                        }

                        break;
                    }
                case AOMode.ContinuousNoWrapping:
                    {
                        adjustBuf = buf;
                        break;
                    }
                case AOMode.ContinuousWrapping:
                    {
                        // Same repetition rule as the pointer version: rows are repeated until a
                        // block multiple is reached, or until 20480 is reached, whichever comes
                        // first.
                        int times = 1;
                        int repeatedLength = buf.GetLength(0);

                        while (repeatedLength % this._devHandle.AODBFBlockSize != 0 || repeatedLength < this._doublebufferSizeMin)
                        {
                            times++;
                            repeatedLength += buf.GetLength(0);

                            if (repeatedLength >= this._doublebufferSizeMin)
                            {
                                break;
                            }
                        }

                        if (times > 1)
                        {
                            adjustBuf = new short[buf.GetLength(0) * times, buf.GetLength(1)];
                            for (int i = 0; i < times; i++)
                            {
                                for (int j = 0; j < buf.GetLength(0); j++)
                                {
                                    for (int k = 0; k < buf.GetLength(1); k++)
                                    {
                                        adjustBuf[i * buf.GetLength(0) + j, k] = buf[j, k];
                                    }
                                }
                            }
                        }
                        else
                        {
                            adjustBuf = buf;
                        }

                        break;
                    }
                case AOMode.Single:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The ring length grows to fit the row count. Once the task has started, the ring
            // keeps its size, so a larger write is refused.
            if (adjustBuf != null && adjustBuf.GetLength(0) > this._bufLenInSamples)
            {
                if (this._aoStarted)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
                }
                this._bufLenInSamples = adjustBuf.GetLength(0);
            }

            int samplesPerChannel = 0;
            //  Mark and UnMark must called under lock protection
            lock (this._startedLock)
            {
                if (this.Mode == AOMode.ContinuousWrapping
                    && this._startedLock.Marked)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
                }

                //  时钟未启动，说明是第一次启动，先将数据写入本地缓冲
                if (!this._startedLock.Marked
                    && !this._aoStarted)
                {
                    // Expand Circular buffer if the size is ok.
                    if (this._localBuffer.BufferSize < _bufLenInSamples * this.Channels.Count)
                    {
                        this._localBuffer.Dispose();
                        this._localBuffer = new CircularBufferEx<short>(_bufLenInSamples * this.Channels.Count);
                    }
                    // As in the pointer version, this clear makes a later pre-start write replace
                    // an earlier one.
                    this._localBuffer.Clear();
                    _localBuffer.Enqueue(adjustBuf);
                    if (adjustBuf != null)
                    {
                        samplesPerChannel = adjustBuf.Length / this.Channels.Count;
                    }
                    JYLog.Print(JYLogLevel.DEBUG, "First Write {0} Samples...", samplesPerChannel);
                    return;
                }
            }

            this._threadException.ReportThreadExceptions();

            //  这里必须保护,防止条件达成时但未调用WaitEnqueue等待，导致一直无法激活
            bool isTimeOut = false;

            lock (this._waitLock)
            {
                // The lambda reads the captured adjustBuf and the live ring count each time
                // ActivateWaitEvents tests it.
                var waitUntilAvailableEvent = new WaitEvent(() => adjustBuf != null && (TaskDone
                    || AvaliableLenInSamples >= (adjustBuf.Length / Channels.Count)));
                if (!waitUntilAvailableEvent.EnqueueWait(this.EventQueue, timeout))  //  return false if timeouted.
                {
                    isTimeOut = true;
                }

                if (adjustBuf != null)
                {
                    if (this.AvaliableLenInSamples < (adjustBuf.Length / Channels.Count)
                        || TaskDone)
                    {
                        JYLog.Print(JYLogLevel.ERROR, "写入失败，TaskDone={0}, isTimeout={1}", this.TaskDone, isTimeOut);
                        if (this.TaskDone) throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
                        else throw new JYDriverException(JYDriverExceptionPublic.TimeOut);
                    }
                }

                //提交数据
                if (adjustBuf != null)
                {
                    this._localBuffer.Enqueue(adjustBuf);
                    JYLog.Print(JYLogLevel.DEBUG, "{0}个通道，写入{1}个点到本地缓冲！",
                        Channels.Count, adjustBuf.Length / Channels.Count);
                }
            }

            if (this._isUnderflow)
            {
                this._isUnderflow = false;
                JYLog.Print(JYLogLevel.ERROR, "Buffer UnderFlow! ");
                throw new JYDriverException(JYDriverExceptionPublic.BufferDownflow);
            }
        }

        /// <summary>
        /// 通道顺序为添加通道的顺序
        /// </summary>
        public void WriteRawData(short[] buf, int timeout = -1)
        {
            this._threadException.ReportThreadExceptions();
            // The flat array becomes [samples, channels]. If its length is not a multiple of the
            // channel count, Buffer.BlockCopy throws ArgumentException because the copy would
            // overrun tempBuf.
            var tempBuf = new short[buf.Length / Channels.Count, Channels.Count];
            Buffer.BlockCopy(buf, 0, tempBuf, 0, buf.Length * 2);
            this.WriteRawData(tempBuf, timeout);
        }
        #endregion
        #endregion

        #region 单点输出

        /// <summary>
        /// The first call starts the task; Start returns at once on later calls. Values are sent
        /// one channel at a time in list order. The first failing channel stops the task and
        /// throws, so channels before it keep their new values. An array shorter than the channel
        /// list throws IndexOutOfRangeException.
        /// </summary>
        public void WriteSinglePoint(double[] buf)
        {
            lock (this)
            {
                if (this.Mode == AOMode.Single)
                {
                    this.Start();
                    for (int i = 0; i < this.Channels.Count; i++)
                    {
                        int aoStatus = USB61903Import.UD_AO_VWriteChannel(this._devHandle.CardID,
                            (ushort)this.Channels[i].ChannelID,
                            buf[i]);

                        if (aoStatus != JYErrorCode.NoError)
                        {
                            this.Stop();
                            JYLog.Print(JYLogLevel.ERROR, "Write Single AO Failed! Code={0}", aoStatus);
                            throw new JYDriverException(aoStatus);
                        }
                    }
                }
                else
                {
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
                }
            }
        }

        /// <summary>
        /// This re-enters the lock on this, which Monitor allows on the same thread. It requires
        /// exactly one channel.
        /// </summary>
        public void WriteSinglePoint(double buf)
        {
            lock (this)
            {
                if (this.Mode == AOMode.Single && this.Channels.Count == 1)
                {
                    this.WriteSinglePoint(new double[] { buf });
                }
                else
                {
                    JYLog.Print("Write single AO failed for channel count > 1");
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
                }
            }
        }
        #endregion
        #region 等待完成
        /// <summary>
        /// Returns true at once if the task is already done. Otherwise it returns the result of the
        /// timed wait, then reports any feeder-thread exception raised while waiting.
        /// </summary>
        public bool WaitUntilDone(int timeout = -1)
        {
            this._threadException.ReportThreadExceptions();
            if (this._taskDone == false)
            {
                bool ret = this._waitUntilDoneEvent.Wait(timeout);
                this._threadException.ReportThreadExceptions();
                return ret;
            }
            else
            {
                return true;
            }
        }
        #endregion
        #region 通道操作

        /// <summary>
        /// Steps in order: choose the ring length, configure trigger and timing, size the double
        /// buffer, check that enough data is staged, resize the ring, send the first block, then
        /// start the feeder thread. A second call while running does nothing.
        /// </summary>
        public void Start()
        {
            if (this._aoStarted)
            {
                JYLog.Print(JYLogLevel.DEBUG, "AO已经启动，忽略了Start的调用");
                return;
            }

            this._threadException.ClearThreadExceptions();
            if (this._devHandle.AOReserved)
            {
                throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved);
            }
            this._isUnderflow = false;
            int status = 0;

            // Block-multiple wrapping data fixes the ring length to exactly the staged samples.
            // Otherwise the default is ten seconds of samples with a floor of 102400: 1000 Hz
            // gives 102400, and 50000 Hz gives 500000.
            if (this.Mode == AOMode.ContinuousWrapping
                && this._localBuffer.NumOfElement / this.Channels.Count % this._devHandle.AODBFBlockSize == 0)
            {
                this._bufLenInSamples = this._localBuffer.NumOfElement / this.Channels.Count;
            }
            else if (!this._bufferLenSetByUser)
            {
                //  默认为更新率的10倍
                this._bufLenInSamples = (int)Math.Max(this.UpdateRate * 10, 100 * 1024);
            }
            else
            {
                // _firstWriteSamples is the smallest amount the first transfer needs.
                if (_bufferLenSetByUser && _bufLenInSamples < this._firstWriteSamples)
                {
                    JYLog.Print(JYLogLevel.ERROR, "采样点缓冲区设置不能低于30720");
                    throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
                }
            }

            //  Configure AO
            status = this.AOConfig();
            if (status < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, string.Format("AOConfig fail,error code={0}", status));
                throw new JYDriverException(status);
            }

            // Single mode needs only the configuration. No thread or double buffer is created.
            if (Mode == AOMode.Single)
            {
                this._aoStarted = true;
                this._devHandle.AOReserved = true;
                return;
            }

            this._samplesWrittenPerChannel = 0;
            status = this.ConfigContAO();
            if (status != JYErrorCode.NoError)
            {
                JYLog.Print(JYLogLevel.ERROR, string.Format("ConfigContAO fail,error code={0}", status));
                throw new JYDriverException(status);
            }

            // This compares the ring's element count, which is samples times channels, against
            // 30720.
            if (this._localBuffer.NumOfElement < this._firstWriteSamples
                && Mode == AOMode.ContinuousNoWrapping)
            {
                JYLog.Print("NoWrapping 模式下第一次写入的点数小于30K");
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "ContinuousNoWrapping模式，首次写入的点数应大于30*1024点！");
            }

            // Continuous modes always need a full double buffer staged. Finite passes only if its
            // staged samples, rounded up to AONDBFBlockSize, reach the double-buffer size.
            if (this._localBuffer.NumOfElement < this._AODoubleBuffSize * this.Channels.Count)
            {
                if (Mode != AOMode.Finite
                    || _enableAODbfMode
                    || GetNearestOfMBlocksize((uint)_localBuffer.NumOfElement / (uint)Channels.Count,
                                              _devHandle.AONDBFBlockSize) < _AODoubleBuffSize)
                {
                    JYLog.Print(JYLogLevel.ERROR, "本地缓冲区中的数据不足！");
                    throw new JYDriverException(JYDriverExceptionPublic.BufferDownflow);
                }
            }

            // The ring is drained into an array and refilled into the larger ring, so staged data
            // survives the resize.
            if (this._localBuffer.BufferSize < this._bufLenInSamples * this.Channels.Count)
            {
                short[] temp = new short[this._localBuffer.NumOfElement];
                this._localBuffer.Dequeue(ref temp, temp.Length);
                this._localBuffer = new CircularBufferEx<short>(this._bufLenInSamples * this.Channels.Count);
                this._localBuffer.Enqueue(temp);
                temp = null;
            }

            //  Run  update thread
            this._thdWriteData = new Thread(this.ThdWriteData);
            this._aoWritebufIdx = 0;

            int readLen = (int)this._AODoubleBuffSize * this.Channels.Count;
            // Finite mode may have fewer staged samples than the rounded block, so the read is
            // capped to what is queued.
            if (Mode == AOMode.Finite
                && !_enableAODbfMode
                && _localBuffer.NumOfElement < readLen)
            {
                readLen = _localBuffer.NumOfElement;
            }
            this._localBuffer.Dequeue(ref _AOWriteBuffer, readLen);
            // In software wrapping, the block just taken is put back at the tail so the ring keeps
            // cycling through the whole pattern.
            if (this.Mode == AOMode.ContinuousWrapping
                && !this._enableHardwareWrapping)
            {
                this._localBuffer.Enqueue(this._AOWriteBuffer
                    .Take(readLen)
                    .ToArray());
            }

            //  Check if AO Active, if yes, reset AO Async clear
            this._devHandle.AOReserved = true;
            // If the board reports output not stopped, it is cleared before the new start.
            // Failures here are only logged.
            short error = USB61903Import.UD_AO_AsyncCheck(this._devHandle.CardID,
                out byte stopped,
                out uint sampleCount);
            
            if (error != JYErrorCode.NoError)
            {
                JYLog.Print(JYLogLevel.WARN, "UD_AO_AsyncCheck Failed! Error Code:{0}", error);
            }

            if (stopped != 1)
            {
                error = USB61903Import.UD_AO_AsyncClear(this._devHandle.CardID, out sampleCount, 0);
                if (error < 0)
                {
                    JYLog.Print(JYLogLevel.WARN, "UD_AO_AsyncClear Failed! Error Code:{0}", error);
                }
            }

            status = USB61903Import.UD_AO_ContWriteMultiChannels(this._devHandle.CardID,
                                                          (ushort)this.Channels.Count,
                                                          this.GetChannelArray(),
                                                          this._AOWriteBuffer,
                                                          this._AODoubleBuffSize,
                                                          (uint)(this._enableAODbfMode ? 0 : 1),
                                                          this._AOScanInterval,
                                                          (ushort)(_enableAODbfMode ? 0 : 1),
                                                          2);
            // _aoStarted must be true before the thread starts, because GetAOState treats a task
            // that is not started as stopped and the loop would end at once. Mark comes last, so
            // writes arriving during start-up already take the waiting path.
            if (status >= 0)
            {
                this._aoStarted = true;
                this.TaskDone = false;
                this._samplesWrittenPerChannel += (int)this._AODoubleBuffSize;
                JYLog.Print(JYLogLevel.DEBUG, "AO Started OK!");
                this._thdWriteData.Start();
                this._startedLock.Mark();
            }
            else
            {
                // The reservation is released so a later Start is not refused as reserved.
                this._devHandle.AOReserved = false;
                throw new JYDriverException(status);
            }
        }

        /// <summary>
        /// 停止任务
        /// </summary>
        public void Stop()
        {
            // Does nothing if the task is not running. The flags are cleared first so the feeder
            // loop sees the task as done and wait events can be released.
            if (!this._aoStarted)
            {
                JYLog.Print(JYLogLevel.DEBUG, "已经调用过Stop了");
                return;
            }

            this._taskDone = true;
            _aoStarted = false;
            this._startedLock.UnMark();
            this._devHandle.AOReserved = false;

            if (this._localBuffer != null)
            {
                this._localBuffer.Clear();
            }

            // Single mode has no feeder thread or ongoing board output to stop.
            if (Mode == AOMode.Single)
            {
                return;
            }

            //  terminate thread
            if (this._thdWriteData.IsAlive)
            {
                // Waits up to 200 ms for the feeder thread to leave its loop before aborting it.
                if (!this._thdWriteData.Join(200))
                {
                    this._thdWriteData.Abort();
                    JYLog.Print(JYLogLevel.DEBUG, "Update Thread Exit Abnormally...");
                }
            }

            JYLog.Print(JYLogLevel.DEBUG, "Update Thread Exit OK...");
            //  Stop AO
            if (this._devHandle != null)
            {
                // Clears the board output. A negative status throws only after the task state has
                // already been reset.
                short error = USB61903Import.UD_AO_AsyncClear(this._devHandle.CardID, out uint sampleCount, 0);
                if (error < 0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "UD_AO_AsyncClear Failed! Error Code:{0}", error);
                    throw new JYDriverException(error);
                }
                JYLog.Print(JYLogLevel.DEBUG, "UD_AO_AsyncClear OK...accessCnt = {0}", sampleCount);
            }

            this._threadException.ReportThreadExceptions();
        }
        #endregion 通道操作

        /// <summary>
        /// Runs Stop on the finalizer thread, so a task that was never stopped is still cleared on
        /// the board.
        /// </summary>
        ~PELDATIXAOTask()
        {
            JYLog.Print("deconstructror calling...");
            this.Stop();
            this._devHandle = null;
        }
#endregion

        #region 线程回调

        /// <summary>
        /// Feeds the board after Start. Finite mode only polls for completion. Software-fed
        /// continuous modes refill one half buffer each time GetAOState reports a half ready. Every
        /// pass wakes writers whose condition now holds.
        /// </summary>
        private void ThdWriteData()
        {
            short[] bufPerTran = null;

            Action callStop = () =>
            {
                try { this.Stop(); }
                catch (Exception e)
                {
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
                }
            };
            if (this.Mode == AOMode.ContinuousNoWrapping
                || (this.Mode == AOMode.ContinuousWrapping && !_enableHardwareWrapping)
                )
            {
                try
                {
                    // Each refill is half the double buffer. For example, 20480 samples × 2
                    // channels / 2 = 20480 elements per transfer.
                    bufPerTran = new short[this._AODoubleBuffSize * this.Channels.Count / 2];
                }
                catch (Exception e)
                {
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
                }
            }

            while (!this.TaskDone)
            {
                bool aoStoped = false;

                // Polls every millisecond until the board reports stopped, then marks the task
                // done and wakes all waiters.
                if (this.Mode == AOMode.Finite)
                {
                    if (!this.GetAOState(out aoStoped))
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    else
                    {
                        this._samplesWrittenPerChannel += this.SamplesToUpdate;
                        this.TaskDone = true;
                        this.ActivateWaitEvents();
                        break;
                    }
                }

                //查询AO状态
                if (GetAOState(out aoStoped)
                    && !_enableHardwareWrapping
                    && bufPerTran != null)
                {
                    // A dequeue returning −1 is recorded as not enough user data. The short codes
                    // are then sent to the board as ushort, which keeps the same bits.
                    try
                    {
                        //  取数据安全存储
                        if (this._localBuffer.Dequeue(ref bufPerTran, bufPerTran.Length) == -1)
                        {
                            this._threadException.AppendThreadException(new JYDriverException(JYErrorCode.UserBufferError, "用户写入的数据不够"));
                        }

                        //  写数据到板卡
                        this.WriteBuffer(Array.ConvertAll(bufPerTran, x => (ushort)x));

                        // Wrapping without hardware repeat puts each sent half back, so the
                        // pattern repeats from the ring.
                        if (this.Mode == AOMode.ContinuousWrapping
                            && !this._enableHardwareWrapping)
                        {
                            //  放回数据
                            this._localBuffer.Enqueue(bufPerTran);
                        }

                        this._samplesWrittenPerChannel += bufPerTran.Length / this.Channels.Count;
                    }
                    catch (Exception e)
                    {
                        this._threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
                        // Stop joins this thread and may abort it, so it is run on another thread
                        // rather than called from inside this loop.
                        callStop.BeginInvoke(null, null);
                        TaskDone = true;
                    }
                }

                // For continuous modes, aoStoped becomes true only once _aoStarted is false,
                // meaning after Stop.
                if (aoStoped)
                {
                    TaskDone = true;
                    this.ActivateWaitEvents();
                }

                // Runs on every pass so writers blocked on space wake once a dequeue has freed
                // room.
                this.ActivateWaitEvents();
                Thread.Sleep(1);
            }

            JYLog.Print("Task Done!");
        }

        /// <summary>
        /// Writes to the half named by _aoWritebufIdx and falls back to the other half if that
        /// fails. The index flips only after a successful transfer. If both halves fail, the error
        /// is recorded and returned.
        /// </summary>
        private int WriteBuffer(ushort[] aobuffer)
        {
            //  Write Data
            try
            {
                short status = 0;
                if (this._aoWritebufIdx == 0)
                {
                    if ((status = USB61903Import.UD_AO_AsyncDblBufferTransfer(this._devHandle.CardID,
                                                                    0,
                                                                    aobuffer)) < 0)
                    {
                        if ((status = USB61903Import.UD_AO_AsyncDblBufferTransfer(this._devHandle.CardID,
                                                                        1,
                                                                        aobuffer)) < 0)
                        {
                            this._threadException.AppendThreadException(new JYDriverException("Inner Exception", new JYDriverException(status)));
                            return status;
                        }
                    }
                }

                if (this._aoWritebufIdx == 1)
                {
                    if ((status = USB61903Import.UD_AO_AsyncDblBufferTransfer(this._devHandle.CardID,
                                                                    1,
                                                                    aobuffer)) < 0)
                    {
                        if ((status = USB61903Import.UD_AO_AsyncDblBufferTransfer(this._devHandle.CardID,
                                                                        0,
                                                                        aobuffer)) < 0)
                        {
                            this._threadException.AppendThreadException(new JYDriverException("Inner Exception", new JYDriverException(status)));
                            return status;
                        }
                    }
                }

                this._aoWritebufIdx = this._aoWritebufIdx == 0 ? (byte)1 : (byte)0;
            }
            catch (Exception e)
            {
                this._threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
                return -2;
            }

            return JYErrorCode.NoError;
        }

        /// <summary>
        /// Loops while i is below the live count. Events that are set leave the queue and requeued
        /// ones go to the back, so an event moved past i may only be checked on a later pass.
        /// Disabled events are dropped.
        /// </summary>
        private void ActivateWaitEvents()
        {
            //  Check whether the wait event has been satisfied. The user's thread enqueues its
            //  wait events under the same lock.
            lock (this.EventQueue)
            {
                for (int i = 0; i < this.EventQueue.Count; i++)
                {
                    WaitEvent evt = this.EventQueue.Dequeue();

                    if (!evt.IsEnabled)
                        continue;

                    if (this.TaskDone //  任务完成，强制激活
                        || evt.ConditionHandler())  //  回调方法返回 true
                    {
                        evt.Set();
                    }
                    else
                    {
                        this.EventQueue.Enqueue(evt);
                    }
                }
            }
        }
        #endregion

        #region 配置

        /// <summary>
        /// Accepts −10 ≤ low &lt; high ≤ 10. Anything else returns JYErrorCode.ErrorParam, which
        /// the callers reject with a &lt; 0 test.
        /// </summary>
        private int GetVendorRange(double rangeLow, double rangeHigh)
        {
            if (rangeLow >= rangeHigh
                || rangeLow < -10.0
                || rangeHigh > 10.0)
            {
                return JYErrorCode.ErrorParam;
            }

            return 1;
        }

        /// <summary>
        /// Builds the aoSource bit mask from the trigger and wrapping settings and hands it to
        /// UD_AO_1902_Config. The return value is the status from that call, or ErrorParam if the
        /// update rate is too high.
        /// </summary>
        private int AOConfig()
        {
            ushort aoSource = 0;
            uint trigDelay = 0;
            ushort trigMode = 0;
            uint wrapTimer = 0;
            this._enableAORetrigger = false;

            if (Mode != AOMode.Single)
            {
                // Unless the board outputs synchronously, the single-channel maximum is shared
                // among channels. For example, 1,000,000 with 4 channels allows 250,000 per
                // channel.
                double maxRate = _devHandle.IsAOSync ?
                    this._devHandle.MaxUpdateRateSingleChannel
                        : this._devHandle.MaxUpdateRateSingleChannel / Channels.Count;

                if (UpdateRate > maxRate) 
                {
                    JYLog.Print(JYLogLevel.ERROR, "设置的更新率超过了最大更新率");
                    return JYErrorCode.ErrorParam;
                }

                // With a board clock of 1,000,000 Hz and a rate of 1000 Hz, the interval is 1000
                // ticks.
                this._AOScanInterval = (uint)(this._devHandle.BoardClkRate / this.UpdateRate);
                aoSource = 0;

                // A digital trigger sets bit 4. A non-zero delay sets bit 0. Edge value 0 sets bit
                // 8. A non-zero retrigger count sets bit 9 and enables retrigger in the
                // double-buffer mode call.
                if (this.Trigger.Type == AOTriggerType.Digital)
                {
                    aoSource |= 0x01 << 4;
                    if (this.Trigger.Delay == 0)
                    {
                        aoSource |= 0x00 << 0;
                    }
                    else
                    {
                        aoSource |= 0x01 << 0;
                        // Delay is treated as microseconds. For example, 500 µs at 1,000,000 Hz
                        // gives 500 ticks.
                        trigDelay = (uint)(this._devHandle.BoardClkRate * this.Trigger.Delay / 1000000.0);
                    }

                    //  0 rising edge,1 falling edge
                    if (0 == (int)this.Trigger.Digital.Edge)
                    {
                        aoSource |= 0x01 << 8;
                    }
                    else
                    {
                        aoSource |= 0x00 << 8;
                    }

                    if (this.Trigger.ReTriggerCount != 0)
                    {
                        aoSource |= 0x01 << 9;
                        this._enableAORetrigger = true;
                    }
                }

                // Bit 10 and the wrap timer apply only when the board repeats the staged data
                // itself, which needs the same block-multiple test that ConfigContAO uses.
                if (this.WrappingInterval > 0 &&
                    this.Mode == AOMode.ContinuousWrapping &&
                    this._localBuffer.NumOfElement / Channels.Count % _devHandle.AODBFBlockSize == 0)
                {
                    aoSource |= 0x01 << 10;
                    wrapTimer = (uint)(this._devHandle.BoardClkRate * this.WrappingInterval / 1000000.0);
                }
            }

            // trigMode is always 0, and a retrigger count of −1 is passed to the board as 0.
            return USB61903Import.UD_AO_1902_Config(this._devHandle.CardID,
                                           trigMode,
                                           aoSource,
                                           (uint)(this.Trigger.ReTriggerCount == -1 ? 0 : this.Trigger.ReTriggerCount),
                                           trigDelay,
                                           wrapTimer);
        }

        /// <summary>
        /// Chooses the double-buffer size per mode, tells the board whether double buffering and
        /// retrigger are on, and then allocates _AOWriteBuffer for the first block.
        /// </summary>
        private int ConfigContAO()
        {
            this._enableAODbfMode = true;
            var samplesPerChannel = this._localBuffer.NumOfElement / this.Channels.Count;
            //  Double buffer
            switch (this.Mode)
            {
                case AOMode.Single:
                    this._enableAODbfMode = false;
                    return JYErrorCode.CannotCall;
                case AOMode.ContinuousWrapping:
                    // Block-multiple data becomes one hardware-repeated buffer. Otherwise the size
                    // is rounded down to a block multiple for software wrapping: 21000 samples
                    // with a block of 512 round up to 21504, and subtracting one block gives
                    // 20992.
                    if (samplesPerChannel % this._devHandle.AODBFBlockSize == 0)
                    {
                        this._AODoubleBuffSize = (uint)samplesPerChannel;
                        this._enableHardwareWrapping = true;
                    }
                    else
                    {
                        this._AODoubleBuffSize = GetNearestOfMBlocksize((uint)samplesPerChannel,
                                                                        this._devHandle.AODBFBlockSize);
                        this._AODoubleBuffSize -= _devHandle.AODBFBlockSize;
                        this._enableHardwareWrapping = false;
                    }

                    break;
                case AOMode.ContinuousNoWrapping:
                    {
                        // Holds a fifth of a second of output, rounded up to a block and at least
                        // 20480. For example, 200000 Hz gives 40000 samples before rounding, while
                        // 1000 Hz gives 200, so the 20480 floor is used.
                        uint t = (uint)(this._adjustedUpdateRate / 5.0);
                        this._AODoubleBuffSize = Math.Max(GetNearestOfMBlocksize(t, this._devHandle.AODBFBlockSize),
                                                          this._doublebufferSizeMin);
                        break;
                    }
                // Finite output is a single non-double-buffered block of SamplesToUpdate samples,
                // rounded up to a block multiple.
                case AOMode.Finite:
                    {
                        this._AODoubleBuffSize = GetNearestOfMBlocksize((uint)this.SamplesToUpdate,
                                                                        this._devHandle.AODBFBlockSize);
                        this._enableAODbfMode = false;
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException();
            }

            short status = USB61903Import.UD_AO_AsyncDblBufferMode(this._devHandle.CardID,
                                                                  this._enableAODbfMode,
                                                                  this._enableAORetrigger);
            if (status < JYErrorCode.NoError)
            {
                return status;
            }

            this._AOWriteBuffer = new short[this._AODoubleBuffSize * this.Channels.Count];

            return JYErrorCode.NoError;
        }

        /// <summary>
        /// Rounds requestSize up to the next multiple of blockSize by stepping one at a time. For
        /// example, 1000 with 256 gives 1024. A block size of 0 returns the request unchanged, and
        /// a value that is already a multiple is returned as is.
        /// </summary>
        private static uint GetNearestOfMBlocksize(uint requestSize, uint blockSize)
        {
            if (blockSize <= 0)
            {
                return requestSize;
            }

            uint result = requestSize;
            while (true)
            {
                if (result % blockSize == 0)
                {
                    break;
                }
                result++;
            }

            return result;
        }
        #endregion

        #region other
        /// <summary>
        /// Channel ids in the order they were added, which matches the interleaving of the data
        /// sent to the board.
        /// </summary>
        private ushort[] GetChannelArray()
        {
            ushort[] channels = new ushort[this.Channels.Count];
            for (var i = 0; i < this.Channels.Count; i++)
            {
                channels[i] = (ushort)this.Channels[i].ChannelID;
            }

            return channels;
        }

        /// <summary>
        /// In Finite mode, the return value and isStoped both mean the board reports stopped.
        /// Otherwise it returns true when a half buffer is ready for refilling, and sets isStoped
        /// only when the task has been stopped. A query error is recorded and returns false.
        /// </summary>
        private bool GetAOState(out bool isStoped)
        {
            if (this.Mode == AOMode.Finite)
            {
                return isStoped = this.GetFiniteAOState();
            }

            byte halfReady = 0;
            isStoped = false;
            if (!this._aoStarted)
            {
                isStoped = true;
                return false;
            }

            short error = USB61903Import.UD_AO_AsyncDblBufferHalfReady(this._devHandle.CardID,
                out halfReady);

            if (error != JYErrorCode.NoError)
            {
                this._threadException.AppendThreadException(new JYDriverException(error, "Inner Exception"));
                return false;
            }

            // Non-zero means a half buffer is ready to be refilled.
            return halfReady != 0;
        }

        /// <summary>
        /// The board status is queried even when the task is not started, and a query error is only
        /// recorded. It returns false unless the task is started and the board reports stopped.
        /// </summary>
        private bool GetFiniteAOState()
        {
            short error = 0;
            error = USB61903Import.UD_AO_AsyncCheck(this._devHandle.CardID,
                                       out byte stopped,
                                       out uint accessCnt);
            if (error != JYErrorCode.NoError)
            {
                this._threadException.AppendThreadException(new JYDriverException(error, "Inner Exception"));
            }

            if (!_aoStarted)
                return false;
            return stopped != 0;
        }
        #endregion
    }
}
