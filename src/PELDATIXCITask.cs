/*
 * Runs one counter input channel of the device, either counting edges or making a timed
 * measurement. Start calls ConfigCI, which reserves the channel's DI and DO lines in the shared
 * device object, writes the port configuration, and programs the counter mode and polarity. Start
 * then toggles the enable and, for internally gated counting, opens the gate. ReadCounter returns
 * the raw count and needs a started task. ReadMeasure starts the task itself, waits for a count
 * that stops changing, divides it by the clock rate and stops again. Stop releases the lines and
 * disables the counter.
 */
using System;
using System.Threading;

namespace PELDATIX
{
    /// <summary>
    /// 61903的计数器任务类型
    /// </summary>
    public sealed class PELDATIXCITask
    {
        /// <summary>
        /// This is the shared device object from GetInstance. Both counter task classes read and
        /// write its line reservation flags and its two port configuration words.
        /// </summary>
        private PELDATIXDevice    _devHandle;

        /// <summary>
        /// Only 0 and 2 pass the constructor check. Each of them owns four DI lines and one DO
        /// line: counter 0 owns DI 0 to 3 and DO 0, and counter 2 owns DI 4 to 7 and DO 2.
        /// </summary>
        private int                 _channelID; // 0 or 2
        /// <summary>
        /// True from the moment ConfigCI reserves the lines until Stop. It gates ReadCounter and
        /// makes Start and Stop no-ops when repeated.
        /// </summary>
        private bool                _ciStarted;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="boardNum"></param>
        /// <param name="chnId">0或者2</param>
        public PELDATIXCITask(int boardNum, int chnId)
        {
            _devHandle = PELDATIXDevice.GetInstance((ushort)boardNum);
            // A null instance counts as an initialization failure, so no task object is built
            // without a device.
            if (_devHandle == null)
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");

            _channelID       = chnId;
            // Counters 1 and 3, and any other number, are refused here, so ConfigCI only ever sees
            // 0 or 2.
            if (_channelID != 0 && _channelID != 2)
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "计数器：" + _channelID + ",不支持CI操作！");

            Counter          = new Counter();

            Measure          = new Measure(MeasureType.SinglePeriodMSR, CIClockEdge.Rising, CIClockSource.Internal);
            // Counting is the default mode. ReadMeasure refuses to run until Mode is set to
            // Measure.
            Mode             = CIMode.Counter;
        }

        /// <summary>
        /// CI模式（计数/测量）
        /// </summary>
        public CIMode Mode { set; get; }
        /// <summary>
        ///  计数任务设置
        /// </summary>
        public Counter Counter { set; get; }
        /// <summary>
        /// 测量任务设置
        /// </summary>
        public Measure Measure { set; get; }
        
        /// <summary>
        /// 计数器读取
        /// </summary>
        /// <param name="buf">读取的计数</param>
        public void ReadCounter(ref uint buf)
        {
            // Reading needs a counter that Start has programmed. ReadMeasure meets this by
            // starting the task first.
            if (!_ciStarted)
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);

            // A negative driver status is an error. On success the count goes straight into the
            // caller's variable.
            var status = USB61903Import.UD_GPTC_Read(_devHandle.CardID, (ushort)_channelID, out buf);
            if(status < 0)
            {
                JYLog.Print("GCTR Read Failed");
                throw new JYDriverException(status, "GCTR Read Failed");
            }
        }

        /// <summary>
        /// 测量读取
        /// </summary>
        /// <param name="buf">读取的值</param>
        public void ReadMeasure(ref double buf)
        {
            //检查参数是否合理
            if (Mode == CIMode.Counter)
            {
                // Counter mode is refused before anything touches the hardware.
                JYLog.Print(JYLogLevel.ERROR, "当前应用类型不允许调用该方法！");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
            }

            // An external clock needs a positive rate because the final tick count is divided by
            // it. A rate of 0 would give an infinite or undefined result.
            if (Measure.ClockSource == CIClockSource.External && Measure.ExternalClockRate <= 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "CI使用了外部时钟源，但是设置的外部时钟频率不合理");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
            }

            // A task that is already started is reused. Otherwise Start programs the counter from
            // the current Measure settings.
            if (!_ciStarted)
                Start();

            uint ticks1 = 0;
            uint ticks2 = 0;

            // This one start time serves both wait loops below, so together they share the same 10
            // second limit instead of getting 10 seconds each.
            var start = DateTime.Now;
            // Waits for the first nonzero count. If none arrives within the time limit, the task
            // is stopped and TimeOut is thrown.
            while (true)
            {
                ReadCounter(ref ticks1);
                if (ticks1 > 0)
                    break;

                var timeSpan = DateTime.Now - start;
                if (timeSpan.TotalMilliseconds > 10000)
                {
                    Stop();
                    throw new JYDriverException(JYDriverExceptionPublic.TimeOut);
                }

                Thread.Sleep(1);
            }

            // Repeats two reads 10 ms apart until they match. The count is taken as settled once
            // it stops changing; one that never settles in time ends in TimeOut as well.
            do
            {
                ReadCounter(ref ticks1);
                Thread.Sleep(10);
                ReadCounter(ref ticks2);

                if (ticks2 == ticks1)
                    break;

                var timeSpan = DateTime.Now - start;
                if (timeSpan.TotalMilliseconds > 10000)
                {
                    Stop();
                    throw new JYDriverException(JYDriverExceptionPublic.TimeOut);
                }

            } while (true);

            // Example: with an external clock of 1,000,000 Hz and a settled count of 5000 ticks,
            // buf = 5000 / 1,000,000 = 0.005.
            if (Measure.ClockSource == CIClockSource.Internal)
                buf = ticks2 / _devHandle.BoardClkRate;
            else
                buf = ticks2 / Measure.ExternalClockRate;

            // Every successful measurement ends here. The next ReadMeasure therefore reprograms
            // the counter, and the lines are free for other tasks in between.
            Stop();
        }

        /// <summary>
        /// 开始任务
        /// </summary>
        public void Start()
        {
            // A second Start on a running task returns at once without reprogramming. Stop must
            // come first for changed settings to reach the hardware.
            if (_ciStarted) return;

            int result;
            // ConfigCI reserves lines before any hardware call fails and then sets _ciStarted, so
            // the error path's Stop releases them.
            if ((result = ConfigCI()) < 0)
                goto ErrorEnd;

            // The enable, logged as IntENABLE, is switched off and then on after configuration,
            // using command 2 with values 0 and 1.
            if ((result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 2, 0)) < 0)
            {
                JYLog.Print("UD_GPTC_Control IntENABLE 0 Error,Code={0}", result);
                goto ErrorEnd;
            }

            if ((result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 2, 1)) < 0)
            {
                JYLog.Print("UD_GPTC_Control IntENABLE 1 Error,Code={0}", result);
                goto ErrorEnd;
            }

            // Measure mode sets the gate-disable bit in ConfigCI, and an external gate comes from
            // a signal. Only internally gated counting gets this software gate command.
            if (Counter.GateSource == CIGateSource.Internal && Mode == CIMode.Counter)
            {
                if ((result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 0, 1)) < 0)
                {
                    JYLog.Print("UD_GPTC_Control IntGate 1 Error,Code={0}", result);
                    goto ErrorEnd;
                }
            }

            _ciStarted = true;
            return;
        // Every failed step jumps here, with result holding the negative code that is thrown. If
        // ConfigCI failed before reserving, _ciStarted is still false and Stop does nothing.
        ErrorEnd:
            Stop();
            JYLog.Print(JYLogLevel.ERROR, "CI Start Failed");
            throw new JYDriverException(result);
        }

        /// <summary>
        /// 任务停止
        /// </summary>
        public void Stop()
        {
            // Stop does nothing on a task that was never started or is already stopped. The flag
            // is cleared before the driver calls, so a throw below cannot make a later Stop
            // release the lines twice.
            if (!_ciStarted) return;
            _ciStarted = false;

            switch (_channelID)
            {
                case 0:
                    // This releases the same five lines that ConfigCI reserved for counter 0. Port
                    // 1 keeps 0x8, the value counter 1's output task writes, and otherwise returns
                    // to 0.
                    _devHandle.DILineReserved[0] = false;
                    _devHandle.DILineReserved[1] = false;
                    _devHandle.DILineReserved[2] = false;
                    _devHandle.DILineReserved[3] = false;
                    _devHandle.DOLineReserved[0] = false;
                    if (_devHandle.wPart1Cfg == 0x8)
                        _devHandle.wPart1Cfg = 0x8;
                    else
                        _devHandle.wPart1Cfg = 0x0;
                    break;
                case 2:
                    _devHandle.DILineReserved[4] = false;
                    _devHandle.DILineReserved[5] = false;
                    _devHandle.DILineReserved[6] = false;
                    _devHandle.DILineReserved[7] = false;
                    _devHandle.DOLineReserved[2] = false;
                    if (_devHandle.wPart2Cfg == 0x80)
                        _devHandle.wPart2Cfg = 0x80;
                    else
                        _devHandle.wPart2Cfg = 0x0;
                    break;

                case 3:
                    break;
                default:
                    break;
            }

            // This disables the counter with the same command as IntENABLE 0. If it fails, the
            // exception is thrown after the lines have already been released.
            var result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 2, 0);
            if(result < 0)
                throw new JYDriverException(result);

            // This closes the gate that Start opened, under the same condition. The condition is
            // checked again against the current Mode and GateSource, so changing either after
            // Start changes whether this call happens.
            if (Counter.GateSource == CIGateSource.Internal && Mode == CIMode.Counter)
            {
                result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 0, 0);
                if(result < 0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "UD_GPTC_Control IntGate 0 Error,Code={0}", result);
                    throw new JYDriverException(result);
                }
            }
        }

        /// <summary>
        /// 配置ci通道
        /// </summary>
        /// <returns></returns>
        private int ConfigCI()
        {
            // Reservation is all or nothing for each counter. If any of the five lines is already
            // held, nothing is taken and HardwareResourceReserved is returned.
            switch (_channelID)
            {
                case 0:
                    if (_devHandle.DILineReserved[0] || _devHandle.DILineReserved[1] || _devHandle.DILineReserved[2] || _devHandle.DILineReserved[3] || _devHandle.DOLineReserved[0])
                        return JYErrorCode.HardwareResourceReserved;
                    _devHandle.DILineReserved[0] = true;
                    _devHandle.DILineReserved[1] = true;
                    _devHandle.DILineReserved[2] = true;
                    _devHandle.DILineReserved[3] = true;
                    _devHandle.DOLineReserved[0] = true;
                    // Port 1's word stays 0x8 if it is already 0x8, and otherwise becomes 0x1.
                    // Port 2 below follows the same rule with 0x80 and 0x10.
                    if (_devHandle.wPart1Cfg == 0x8)
                        _devHandle.wPart1Cfg = 0x8;
                    else
                        _devHandle.wPart1Cfg = 0x1;
                    break;
                case 1:
                case 3:
                    return JYErrorCode.ErrorParam;
                case 2:
                    if (_devHandle.DILineReserved[4] || _devHandle.DILineReserved[5] || _devHandle.DILineReserved[6] || _devHandle.DILineReserved[7] || _devHandle.DOLineReserved[2])
                        return JYErrorCode.HardwareResourceReserved;
                    _devHandle.DILineReserved[4] = true;
                    _devHandle.DILineReserved[5] = true;
                    _devHandle.DILineReserved[6] = true;
                    _devHandle.DILineReserved[7] = true;
                    _devHandle.DOLineReserved[2] = true;
                    if (_devHandle.wPart2Cfg == 0x80)
                        _devHandle.wPart2Cfg = 0x80;
                    else
                        _devHandle.wPart2Cfg = 0x10;
                    break;
                default:
                    break;
            }
            // The lines are held from here on: Stop releases them if a later step fails.
            _ciStarted = true;
            // A port that no task has configured gets a default word. After these two lines both
            // words are nonzero when they reach UD_DIO_1902_Config.
            if (_devHandle.wPart1Cfg == 0)
                _devHandle.wPart1Cfg = 0x2;
            if (_devHandle.wPart2Cfg == 0)
                _devHandle.wPart2Cfg = 0x20;

            int result = 0;
            // 根据不同计数类型
            ushort ctr_mode = 0, polarity = 0;
            // Example: a measurement with an external clock and a falling edge gives ctr_mode =
            // 0x1 | 0x2 = 0x3 and polarity = 0x1.
            if (Mode == CIMode.Measure)
            {
                if (Measure.ClockSource == CIClockSource.Internal)
                    ctr_mode |= 0x0000;
                else
                    ctr_mode |= 0x0001;

                ctr_mode |= 0x0002;   // disable gate
                ctr_mode |= 0x0000;   // disable compare

                if (Measure.ClockEdge == CIClockEdge.Rising)
                    polarity |= 0x0000;
                else
                    polarity |= 0x0001;
            }
            else
            {
                // Example: counting with an external clock, internal gate, external direction,
                // low-active gate and falling edge gives ctr_mode = 0x1 | 0x4 = 0x5 and polarity =
                // 0x2 | 0x1 = 0x3.
                if (Counter.ClockSource == CIClockSource.Internal)
                    ctr_mode |= 0x0000;
                else
                    ctr_mode |= 0x0001;

                if (Counter.GateSource == CIGateSource.Internal)
                    ctr_mode |= 0x0000;
                else
                    ctr_mode |= 0x0002;

                if (Counter.CountDirection == CountDirection.External)
                    ctr_mode |= 0x0004;
                else
                    ctr_mode |= 0x0000;


                if (Counter.GatePolarity == CIPolarity.HighActive)
                    polarity |= 0x0000;
                else
                    polarity |= 0x0002;

                if (Counter.DirectionPolarity == CIPolarity.HighActive)
                    polarity |= 0x0000;
                else
                    polarity |= 0x0004;

                if (Counter.ClockEdge == CIClockEdge.Rising)
                    polarity |= 0x0000;
                else
                    polarity |= 0x0001;
            }

            // Both port words are written in one call, so this also reapplies whatever the other
            // counter tasks left in the other port's word.
            result = USB61903Import.UD_DIO_1902_Config(_devHandle.CardID, _devHandle.wPart1Cfg, _devHandle.wPart2Cfg);
            if (result < 0)
                return result;
            else
            {
                // Counter mode always uses mode 1. Measure mode passes the MeasureType value
                // itself as the hardware mode, and both modes pass Counter.InitialCount.
                if (Mode == CIMode.Counter)
                    result = USB61903Import.UD_GPTC_Setup_N(_devHandle.CardID, (ushort)_channelID, 1/*normal timing*/,
                           ctr_mode,
                           polarity,
            Counter.InitialCount,
                           0, 0);
                else
                    result = USB61903Import.UD_GPTC_Setup_N(_devHandle.CardID, (ushort)_channelID, (ushort)Measure.Type,
                                          ctr_mode,
                                          polarity,
                                          Counter.InitialCount,
                                          0, 0);
            }

            if (result < 0)
                return result;
            else
            {
                // The direction command runs for Up or Down counting and for every measurement,
                // and is skipped for other directions in counter mode. Up sends 1 and anything
                // else sends 0, so a measurement gets 0 unless Counter.CountDirection is Up.
                if (Counter.CountDirection == CountDirection.Down || Counter.CountDirection == CountDirection.Up || Mode == CIMode.Measure)
                {
                    ushort dir = 0;
                    if (Counter.CountDirection == CountDirection.Up)
                        dir = 1;
                    result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 1, dir);//GRP_CMD_Direction: 方向
                    if (result < 0)
                        return result;
                }
            }
            return JYErrorCode.NoError;
        }
    }

}
