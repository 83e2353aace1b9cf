namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// State of one programming step.
    /// </summary>
    public enum ProgrammingProgress
    {
        Ready,
        Started,
        Completed,
        Error
    }
}
