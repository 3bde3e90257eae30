/*
 * Parses launch arguments once, in the constructor, to fix whether this run is unattended.
 */
using IF.Unity.CommandLine.Scripts;
using UnityEngine;

namespace IF.Unity.Authentication.Scripts;

public class UnattendedLaunch
{
    public UnattendedLaunch(string[] arguments = null)
    {
        UnattendedCommand unattendedCmd = new UnattendedCommand();
        LaunchCommandLine commandLine = new LaunchCommandLine(unattendedCmd);
        commandLine.Parse(arguments);
        IsUnattended = unattendedCmd.IsSet;
    }

    public bool IsUnattended { get; }
}
