namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// Published on the event aggregator when a programming step changes state.
    /// </summary>
    public class ProgrammingProgressEvent
    {
        public ProgrammingProgressEvent(ProgrammingStep step, ProgrammingProgress progress)
        {
            Step = step;
            Progress = progress;
        }

        public ProgrammingStep Step { get; private set; }
        public ProgrammingProgress Progress { get; private set; }
    }
}
