/*
 * Drives one counter output channel, 0 to 3, as a pulse generator. Start calls ConfigCO, which
 * reserves the channel's lines in the shared device object and writes the port configuration.
 * ConfigCO then turns the Clock, Gate and Pulse settings into mode and polarity bits and two tick
 * registers, and programs the counter. Start toggles the enable and, with an internal gate, opens
 * it. Stop releases the lines and disables the counter, and ApplyParam reprograms a running task
 * through Stop and Start. Assigning Mode resets the clock edge, gate and pulse type, so it has to
 * come before any changes to those.
 */
using System;

namespace PELDATIX
{
    /// <summary>
    /// 计数器输出任务类
    /// </summary>
    public sealed class PELDATIXCOTask
    {
        /// <summary>
        /// This is the backing field for Mode. The constructor writes it directly, so the setter's
        /// resets do not run there.
        /// </summary>
        private COMode               _applicationType;
        private PELDATIXDevice _devHandle;
        private int             _channelID;
        /// <summary>
        /// ConfigCO sets this once the lines are reserved, and Stop clears it. Start throws while
        /// it is set.
        /// </summary>
        private bool            _coStarted;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="boardNum"></param>
        /// <param name="chnId">0,1,2,3</param>
        public PELDATIXCOTask(int boardNum, int chnId)
        {
            _devHandle = PELDATIXDevice.GetInstance((ushort)boardNum);
            if (_devHandle == null)
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");

            // Any channel number is accepted here. ConfigCO and Stop act only on 0 to 3, and other
            // values reserve and release nothing.
            _channelID       = chnId;
            Pulse            = new COPulse(COPulseType.HighLowTick, 0, 0);
            Clock            = new COClock();
            Gate             = new COGate();
            // The Mode setter is bypassed here. Pulse.Type therefore stays HighLowTick and the
            // gate stays internal until Mode is assigned.
            _applicationType = COMode.ContGatedPulseGenPWM;
        }

        /// <summary>
        /// 计数器应用类型设置，会自动的对某些属性进行初始化
        /// </summary>
        public COMode Mode 
        {
            get
            {
                return _applicationType;
            }
            set
            {
                _applicationType = value;
                // Modes not listed below change only the stored value and leave Clock, Gate and
                // Pulse as they are.
                switch (value)
                {
                    case COMode.SingleGatedPulseGen:
                    case COMode.SingleTrigPulseGen:
                    case COMode.RetrigSinglePulseGen:
                    case COMode.SingleTrigContPulseGen:
                    case COMode.ContGatedPulseGen:
                    case COMode.MultipleGatedPulseGen:
                        // Gated and triggered modes get an external, high-active gate and
                        // tick-based timing.
                        Clock.Edge   = COSignalEdge.Rising;
                        Gate.Source     = COGateSource.External;
                        Gate.Polarity   = COPolarity.HighActive;
                        Pulse.Type   = COPulseType.HighLowTick;
                        break;
                    case COMode.SingleTrigContPulseGenPWM:
                    case COMode.ContGatedPulseGenPWM:
                        // PWM modes get an internal gate, which Start opens itself, and timing set
                        // by duty cycle and frequency.
                        Clock.Edge   = COSignalEdge.Rising;
                        Gate.Source     = COGateSource.Internal;
                        Gate.Polarity   = COPolarity.HighActive;
                        Pulse.Type   = COPulseType.DutyCycleFrequency;
                        break;
                }
            }
        }

        /// <summary>
        /// 计数器时钟设置
        /// </summary>
        public COClock Clock { get; set; }
        /// <summary>
        /// 计数器gate设置
        /// </summary>
        public COGate Gate { get; set; }
         /// <summary>
        /// 脉冲属性
        /// </summary>
        public COPulse Pulse { get; set; }

        /// <summary>
        /// 当没有脉冲输出时，脉冲的电平状态
        /// </summary>
        public COSignalLevel IdleState { set; get; }

        /// <summary>
        /// 应用参数
        /// </summary>
        public void ApplyParam()
        {
            // Only a running task can be reapplied. A stopped task needs Start instead.
            if (!_coStarted)
            {
                JYLog.Print("Task has not been Started...");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
            }

            // Stop frees the lines so that Start can reserve them again and program the counter
            // from the current property values. If Start fails, the task is left stopped.
            Stop();
            Start();
        }
        /// <summary>
        /// 开始任务
        /// </summary>
        public void Start()
        {
            // Unlike the input task, where a repeated Start returns quietly, a second Start here
            // throws.
            if (_coStarted)
            {
                JYLog.Print(JYLogLevel.ERROR, "CO被占用");
                throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved);
            }

            int result;
            // Passing false makes ConfigCO reserve the lines and set the port words before it
            // programs the counter.
            if ((result = ConfigCO(false)) < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "CO配置失败，error code={0}", result);
                goto ErrorEnd;
            }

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

            // Only an internal gate is opened by software. An external gate comes from its signal.
            if (Gate.Source == COGateSource.Internal)
            {
                if ((result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 0, 1)) < 0)
                {
                    JYLog.Print("UD_GPTC_Control IntGate 1 Error,Code={0}", result);
                    goto ErrorEnd;
                }
            }

            _coStarted = true;
            return;
        // ConfigCO marks the task started once it has reserved the lines, so Stop releases them
        // here.
        ErrorEnd:
            Stop();
            throw new JYDriverException(result);
        }

        /// <summary>
        /// 停止任务
        /// </summary>
        public void Stop()
        {
            if (!_coStarted)
            {
                JYLog.Print(JYLogLevel.DEBUG, "CO并未启动，Stop被忽略");
                return;
            }
            _coStarted = false;

            switch (_channelID)
            {
                case 0:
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
                case 1:
                    // Counter 1 holds only its DO line, and port 1 is reset to 0 outright. Counter
                    // 0's release, by contrast, keeps 0x8.
                    _devHandle.DOLineReserved[1] = false;
                    _devHandle.wPart1Cfg = 0;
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
                // Counter 3 mirrors counter 1 on port 2, clearing DO 3 and resetting the word to
                // 0.
                case 3:
                    _devHandle.DOLineReserved[3] = false;
                    _devHandle.wPart2Cfg = 0;
                    break;
                default:
                    break;
            }

            // This disables the counter with command 2 and value 0. A failure throws after the
            // lines have been released.
            var result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 2, 0);
            if (result < 0)
                throw new JYDriverException(result);
        }

        /// <summary>
        /// 配置计数板卡
        /// </summary>
        /// <param name="changeParam"></param>
        /// <returns></returns>
        private int ConfigCO(bool changeParam)
        {
            // An external clock is accepted only with HighLowTick. The other pulse types convert
            // seconds or frequency into ticks through BoardClkRate.
            if (Clock.Source == COClockSource.External && Pulse.Type != COPulseType.HighLowTick)
                return JYErrorCode.ErrorParam;

            // With changeParam true, reservation and port defaults are skipped and only the
            // counter is reprogrammed. Start always passes false.
            if (!changeParam)
            {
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
                        if (_devHandle.wPart1Cfg == 0x8)
                            _devHandle.wPart1Cfg = 0x8;
                        else
                            _devHandle.wPart1Cfg = 0x1;
                        break;
                    case 1:
                        // Counter 1 is refused only when its DO line is held and port 1 is already
                        // set to 0x8.
                        if (_devHandle.DOLineReserved[1] && _devHandle.wPart1Cfg == 0x8)
                            return JYErrorCode.HardwareResourceReserved;
                        _devHandle.DOLineReserved[1] = true;
                        // Counter 1 forces port 1 to 0x8. Counter 0's reservation and release then
                        // keep that value instead of writing their own.
                        _devHandle.wPart1Cfg = 0x8;
                        break;
                    case 2:
                        if (_devHandle.DILineReserved[4] || _devHandle.DILineReserved[5] || _devHandle.DILineReserved[6] || _devHandle.DILineReserved[7] || _devHandle.DOLineReserved[2])
                            return JYErrorCode.HardwareResourceReserved;
                        _devHandle.DILineReserved[4] = true;
                        _devHandle.DILineReserved[5] = true;
                        _devHandle.DILineReserved[6] = true;
                        _devHandle.DILineReserved[7] = true;
                        _devHandle.DOLineReserved[2] = true;
                        // This uses the same rule as counter 0: 0x80 is kept, and any other value
                        // becomes 0x10.
                        _devHandle.wPart2Cfg = _devHandle.wPart2Cfg == 0x80 ? (ushort)0x80 : (ushort)0x10;
                        break;
                    case 3:
                        if (_devHandle.DOLineReserved[3] && _devHandle.wPart2Cfg == 0x80)
                            return JYErrorCode.HardwareResourceReserved;
                        _devHandle.DOLineReserved[3] = true;
                        // Counter 3 forces port 2 to 0x80, which counter 2 then keeps.
                        _devHandle.wPart2Cfg = 0x80;
                        break;
                    default:
                        break;
                }
                // The lines are held from here on: Stop releases them if a later step fails.
                _coStarted = true;

                // An unconfigured port gets a default word, so neither word is 0 when it reaches
                // UD_DIO_1902_Config.
                if (_devHandle.wPart1Cfg == 0)
                    _devHandle.wPart1Cfg = 0x2;
                if (_devHandle.wPart2Cfg == 0)
                    _devHandle.wPart2Cfg = 0x20;
            }
            // 根据不同计数类型
            ushort ctr_mode = 0, polarity = 0;
            // Example: an external clock, an external low-active gate and a falling edge give
            // ctr_mode = 0x1 | 0x2 = 0x3 and polarity = 0x2 | 0x1 = 0x3.
            if (Clock.Source == COClockSource.Internal)
                ctr_mode |= 0x0000;
            else
                ctr_mode |= 0x0001;

            if (Gate.Source == COGateSource.Internal)
                ctr_mode |= 0x0000;
            else
                ctr_mode |= 0x0002;

            if (Gate.Polarity == COPolarity.HighActive)
                polarity |= 0x0000;
            else
                polarity |= 0x0002;

            if (Clock.Edge == COSignalEdge.Rising)
                polarity |= 0x0000;
            else
                polarity |= 0x0001;

            // The ports are written before the pulse values are checked. A parameter error below
            // therefore returns with the lines reserved and _coStarted set, and Start's error path
            // releases them.
            short result = USB61903Import.UD_DIO_1902_Config(_devHandle.CardID, _devHandle.wPart1Cfg, _devHandle.wPart2Cfg);
            if (result < 0)
                return result;

            // 设置时间
            uint low = 0;
            uint high = 0, lReg1 = 0, lReg2 = 0;
            // The initial delay in seconds becomes ticks, with the uint cast dropping any
            // fraction. For example, if BoardClkRate were 1,000,000, a delay of 0.002 s would give
            // 2000 ticks.
            uint ticks = (uint)(Pulse.InitialDelay * _devHandle.BoardClkRate);

             switch (Pulse.Type)
            {
                case COPulseType.HighLowTime:
                    if (Pulse.Time.PulseLowTime <= 0 || Pulse.Time.PulseHighTime <= 0)
                    {
                        JYLog.Print("Param Error,PulseLowTime={0}, PulseHighTime={1}.", Pulse.Time.PulseLowTime, Pulse.Time.PulseHighTime);
                        return JYErrorCode.ErrorParam;
                    }
                    // At 1,000,000 Hz, the default 0.0005 s for each level gives 500 ticks high
                    // and 500 ticks low.
                    low = (uint)(Pulse.Time.PulseLowTime * _devHandle.BoardClkRate);
                    high = (uint)(Pulse.Time.PulseHighTime * _devHandle.BoardClkRate);
                    break;
                case COPulseType.HighLowTick:
                    if (Pulse.Tick.Low <= 0 || Pulse.Tick.High <= 0)
                    {
                        JYLog.Print("Param Error,Low={0}, High={1}.", Pulse.Tick.Low, Pulse.Tick.High);
                        return JYErrorCode.ErrorParam;
                    }
                    // Tick counts are used as given, with fractions truncated. In this form
                    // InitialDelay is also read as a tick count, replacing the seconds conversion
                    // above.
                    low = (uint)Pulse.Tick.Low;
                    high = (uint)Pulse.Tick.High;
                    ticks = (uint)Pulse.InitialDelay;
                    break;
                case COPulseType.DutyCycleFrequency:
                    if (Pulse.DutyCycleFrequency.DutyCycle <= 0 || Pulse.DutyCycleFrequency.DutyCycle >= 1 || Pulse.DutyCycleFrequency.Frequency <= 0)
                    {
                        JYLog.Print("Param Error,DutyCycle={0}, Frequency={1}.", Pulse.DutyCycleFrequency.DutyCycle, Pulse.DutyCycleFrequency.Frequency);
                        return JYErrorCode.ErrorParam;
                    }
                    // Example: at 1,000,000 Hz, a DutyCycle of 0.25 and a Frequency of 1000 give
                    // low = 1,000,000 × 0.75 / 1000 = 750 and high = 250. One period is then 1000
                    // ticks.
                    low = (uint)(_devHandle.BoardClkRate * (1 - Pulse.DutyCycleFrequency.DutyCycle) / Pulse.DutyCycleFrequency.Frequency);
                    high = (uint)(_devHandle.BoardClkRate * Pulse.DutyCycleFrequency.DutyCycle / Pulse.DutyCycleFrequency.Frequency);
                    break;
            }

            // Continuous modes load low then high. Single and gated modes load the delay ticks
            // then high, and low is not passed. Modes not listed send 0 in both registers.
            switch (_applicationType)
            {
                case COMode.ContGatedPulseGen:
                case COMode.SingleTrigContPulseGen:
                case COMode.SingleTrigContPulseGenPWM:
                case COMode.ContGatedPulseGenPWM:
                    lReg1 = low;
                    lReg2 = high;
                    break;
                case COMode.SingleGatedPulseGen:
                case COMode.SingleTrigPulseGen:
                case COMode.RetrigSinglePulseGen:
                case COMode.MultipleGatedPulseGen:
                    lReg1 = ticks;
                    lReg2 = high;
                    break;
                default:
                    break;
            }

            uint count = 0;
            // Only multiple gated generation passes a pulse count, and every other mode sends 0.
            if (_applicationType == COMode.MultipleGatedPulseGen)
                count = Pulse.Count;

            // The COMode value itself is passed as the hardware mode number, just as the input
            // task passes MeasureType.
            result = USB61903Import.UD_GPTC_Setup_N(_devHandle.CardID, (ushort)_channelID, (ushort)_applicationType,
                ctr_mode,
                polarity,
                lReg1,
                lReg2,
                count);
            
            if (result < 0)
                return result;

            // Command 1 is the one ConfigCI labels GRP_CMD_Direction. A value of 0 is what
            // ConfigCI sends for anything other than Up.
            result = USB61903Import.UD_GPTC_Control(_devHandle.CardID, (ushort)_channelID, 1, 0);
            if (result < 0)
                return result;
            return JYErrorCode.NoError; // 配置计数任务成功
        }
    }
}
