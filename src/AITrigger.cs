using System;

namespace PELDATIX
{
    public sealed class AITrigger
    {
        /// <summary>
        /// Ai trigger type.
        /// </summary>
        public PELDATIX.AITriggerType Type { get; set; } 

        /// <summary>
        /// Ai digital trigger mode properties.
        /// </summary>
        public PELDATIX.AIDigitalTrigger Digital { get; } 
        /// <summary>
        /// AI analog trigger mode properties.
        /// </summary>
        public PELDATIX.AIAnalogTrigger Analog { get; set; }
        /// <summary>
        /// Retrigger count.	
        /// </summary>
        public Int32 ReTriggerCount { get; set; }
        /// <summary>
        /// Delay clock from trigger to start.
        /// </summary>
        public UInt32 Delay { get; set; }

        /// <summary>
        /// Defaults give an immediate start with no retriggers and no delay.
        /// </summary>
        public AITrigger(AITriggerType type = AITriggerType.Immediate, PELDATIX.AITriggerGate gate = AITriggerGate.None, Int32 retriggerCount = 0, UInt32 delay = 0)
        {
            // Both trigger objects are created whatever Type is, so changing Type later needs no
            // new objects and neither is null at first.
            Digital = new AIDigitalTrigger(PELDATIX.AIDigitalTriggerEdge.Rising, gate);
            // Analog defaults to CH0 above level 0.1; Analog may be replaced, Digital cannot.
            Analog = new AIAnalogTrigger(AIAnalogTriggerSource.CH0,AIAnalogTriggerCondition.AboveLevel,0.1);
            Type = type;
            ReTriggerCount = retriggerCount;
            Delay = delay;
        }

    }
}
