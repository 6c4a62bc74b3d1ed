/*
 * Holds analog trigger settings: the source watched, the condition that fires, and the level
 * compared against.
 */
namespace PELDATIX
{
    public sealed class AIAnalogTrigger
    {
        /// <summary>
        /// Analog trigger source
        /// </summary>
        public AIAnalogTriggerSource Source { get; set; }
        public AIAnalogTriggerCondition Condition { get; set; }
        public double Level { get; set; }

        /// <summary>
        /// Internal, so outside code gets instances through AITrigger; defaults are CH0, AboveLevel
        /// and 0.1.
        /// </summary>
        internal AIAnalogTrigger( AIAnalogTriggerSource src = AIAnalogTriggerSource.CH0, AIAnalogTriggerCondition condition = AIAnalogTriggerCondition.AboveLevel, double level = 0.1d)
        {
            this.Source = src;
            this.Condition = condition;
            this.Level = level;
        }
    }
}
