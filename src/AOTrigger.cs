/*
 * Holds the settings for an analog output trigger: the trigger type, a retrigger count, a delay
 * counted in points, and a digital trigger whose source is fixed. Only code inside the assembly
 * can create one.
 */
using System;

namespace PELDATIX
{
    /// <summary>
    /// AO 触发配置
    /// </summary>
    public sealed class AOTrigger
    {
        internal AOTrigger(
            AOTriggerType type = AOTriggerType.Immediate, 
            int reTriggerCount = 0,  
            uint delay         = 0
            )
        {
            // The digital trigger always starts on a rising edge. The defaults give an immediate
            // trigger with no retriggers and no delay.
            Digital           = new AODigitalTrigger(AODigitalTriggerEdge.Rising);
            Type              = type;
            ReTriggerCount    = reTriggerCount;
            Delay             = delay;
        }

        /// <summary>
        /// 触发类型
        /// </summary>
        public AOTriggerType Type { set; get; }
        /// <summary>
        /// 数字触发参数
        /// </summary>
        public AODigitalTrigger Digital { set; get; }
        /// <summary>
        /// 触发计数
        /// </summary>
        public int ReTriggerCount { set; get; }
       
        /// <summary>
        /// 触发延迟点数
        /// </summary>
        public uint Delay { set; get; }
    }
}
