namespace IF.Unity.Engine.Scripts
{
    /// <summary>Static home of logging helpers; loggers come from <c>GetLogger</c>.</summary>
    public static class Lumberjack
    {
    }
}
