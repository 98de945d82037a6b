namespace Oblatix.ManicTime.Server;

/// <summary>
/// The command line that the server was started with.
/// </summary>
public class ServerStartupArguments(string[] args)
{
    public string[] Args { get; } = args;
}
