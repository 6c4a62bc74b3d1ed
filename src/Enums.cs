namespace PELDATIX
{
    /// <summary>
    /// AI 模拟触发源
    /// </summary>
    public enum AIAnalogTriggerSource { CH0 }

    /// <summary>
    /// AI 模拟触发条件
    /// </summary>
    public enum AIAnalogTriggerCondition { AboveLevel }

    /// <summary>
    /// AI 数字触发源
    /// </summary>
    public enum AIDigitalTriggerSource { AITG }

    /// <summary>
    /// AI 数字触发边沿
    /// </summary>
    public enum AIDigitalTriggerEdge { Rising }

    /// <summary>
    /// AI 触发门控
    /// </summary>
    public enum AITriggerGate { None }

    /// <summary>
    /// AI 触发类型
    /// </summary>
    public enum AITriggerType { Immediate }

    /// <summary>
    /// AO 数字触发源
    /// </summary>
    public enum AODigitalTriggerSource { AOTG }

    /// <summary>
    /// AO 数字触发边沿; AOConfig reads 0 as rising.
    /// </summary>
    public enum AODigitalTriggerEdge { Rising = 0, Falling }

    /// <summary>
    /// AO 触发类型
    /// </summary>
    public enum AOTriggerType { Immediate, Digital }

    /// <summary>
    /// AO 时钟源
    /// </summary>
    public enum AOClockSource { Internal }

    /// <summary>
    /// AO 时钟边沿
    /// </summary>
    public enum AOClockEdge { Rising }

    /// <summary>
    /// AO 输出模式
    /// </summary>
    public enum AOMode { Single, Finite, ContinuousNoWrapping, ContinuousWrapping }

    /// <summary>
    /// 计数器输出信号边沿
    /// </summary>
    public enum COSignalEdge { Rising, Falling }

    /// <summary>
    /// 计数器输出时钟源
    /// </summary>
    public enum COClockSource { Internal, External }

    /// <summary>
    /// 计数器输出Gate极性
    /// </summary>
    public enum COPolarity { HighActive, LowActive }

    /// <summary>
    /// 计数器输出Gate源
    /// </summary>
    public enum COGateSource { Internal, External }

    /// <summary>
    /// 脉冲定义类型
    /// </summary>
    public enum COPulseType { HighLowTime, HighLowTick, DutyCycleFrequency }

    /// <summary>
    /// 信号电平
    /// </summary>
    public enum COSignalLevel { Low, High }

    /// <summary>
    /// 计数器输出应用类型; each value is the driver's counter mode code.
    /// </summary>
    public enum COMode
    {
        SingleGatedPulseGen = 4,
        SingleTrigPulseGen = 5,
        RetrigSinglePulseGen = 6,
        SingleTrigContPulseGen = 7,
        ContGatedPulseGen = 8,
        SingleTrigContPulseGenPWM = 10,
        ContGatedPulseGenPWM = 11,
        MultipleGatedPulseGen = 17
    }

    /// <summary>
    /// 测量方式; each value is the driver's counter mode code.
    /// </summary>
    public enum MeasureType { SinglePeriodMSR = 2 }

    /// <summary>
    /// 计数器输入时钟源
    /// </summary>
    public enum CIClockSource { Internal, External }

    /// <summary>
    /// 计数器输入时钟边沿
    /// </summary>
    public enum CIClockEdge { Rising, Falling }

    /// <summary>
    /// 计数器输入Gate源
    /// </summary>
    public enum CIGateSource { Internal, External }

    /// <summary>
    /// 计数器输入信号极性
    /// </summary>
    public enum CIPolarity { HighActive, LowActive }

    /// <summary>
    /// 计数方向
    /// </summary>
    public enum CountDirection { Up, Down, External }

    /// <summary>
    /// CI模式（计数/测量）
    /// </summary>
    public enum CIMode { Counter, Measure }

    /// <summary>
    /// 驱动抛出的错误类型
    /// </summary>
    public enum JYDriverExceptionPublic
    {
        InitializeFailed,
        IncorrectCallOrder,
        CannotCall,
        ErrorParam,
        HardwareResourceReserved,
        UserBufferError,
        BufferDownflow,
        TimeOut
    }

    /// <summary>
    /// 日志级别
    /// </summary>
    internal enum JYLogLevel { DEBUG, WARN, ERROR }
}
