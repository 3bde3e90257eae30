namespace IF.APM.Client.Abstractions
{
    /// <summary>How a receiver gets its queue: declares it itself, or attaches to one its owner declared.</summary>
    public enum QueueDeclaration
    {
        Declare = 0,
        Passive = 1,
    }
}
