/*
 * Runs the two command-line entry points in-process, with StringWriters in place of the console:
 * the open command's help, and the guard given an empty stdin.
 */
using NorlaRix.Core.CommandLine;
using NorlaRix.Core.Guard;

namespace NorlaRix.Tests;

public class CommandLineTests
{
    [Fact]
    public void OpenHelpPrintsItsUsage()
    {
        var stdout = new StringWriter();
        // Help is asked for after a path argument, and the usage still goes to stdout with exit
        // code 0.
        int code = OpenCommand.Run(["somewhere", "--help"], stdout, new StringWriter());

        Assert.Equal(0, code);
        Assert.Contains("dallazo <path>", stdout.ToString());
    }

    [Fact]
    public void GuardWithAnEmptyPayloadPrintsNothing()
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        // Both --repo and --state point at the system temp folder, and the reader supplies no
        // payload at all.
        int code = GuardEntryPoint.Run(["--repo", Path.GetTempPath(), "--state", Path.GetTempPath()],
            new StringReader(string.Empty), stdout, stderr);

        Assert.Equal(0, code);
        Assert.Equal(string.Empty, stdout.ToString());
    }
}
