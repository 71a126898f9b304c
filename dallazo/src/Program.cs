using NorlaRix.Core.CommandLine;

namespace NorlaRix.Dallazo;

internal static class Program
{
    /// <summary>"dallazo open &lt;path&gt;" and "dallazo &lt;path&gt;" are the same command.</summary>
    public static int Main(string[] args) =>
        OpenCommand.Run(args is [OpenCommand.Verb, .. var rest] ? rest : args, Console.Out, Console.Error);
}
