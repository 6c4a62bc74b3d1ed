namespace PELDATIX
{
    /// <summary>
    /// AO 数字触发属性
    /// </summary>
    public sealed class AODigitalTrigger
    {
        /// <summary>
        /// The source is fixed to AOTG. Only the edge can be chosen, here or later through the Edge
        /// setter.
        /// </summary>
        internal AODigitalTrigger(AODigitalTriggerEdge edge = AODigitalTriggerEdge.Rising)
        {
            // Source has only a getter, so this constructor is the only place that sets it.
            Source = AODigitalTriggerSource.AOTG;
            Edge   = edge;
        }

        /// <summary>
        /// 触发源
        /// </summary>
        public AODigitalTriggerSource Source { get; }
        /// <summary>
        /// 触发边沿
        /// </summary>
        public AODigitalTriggerEdge Edge { set; get; }
    }
}
