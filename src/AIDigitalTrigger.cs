/*
 * Holds digital trigger settings: a fixed source plus an edge and a gate that callers may change.
 */
namespace PELDATIX
{
    public sealed class AIDigitalTrigger
    {
        /// <summary>
        /// Get-only, so the source is always AITG, as the constructor sets it.
        /// </summary>
        public AIDigitalTriggerSource Source { get; }
        public AIDigitalTriggerEdge Edge { get; set; }
        public AITriggerGate Gate { get; set; }

        internal AIDigitalTrigger(AIDigitalTriggerEdge edge = AIDigitalTriggerEdge.Rising, AITriggerGate gate = AITriggerGate.None)
        {
            this.Source = AIDigitalTriggerSource.AITG;
            this.Edge = edge;
            this.Gate = gate;
        }
    }
}
