/*
 * Runs the CLI with console logging on commands that need no server, checking replies to help,
 * unknown commands, missing arguments, a missing consumer, end of input and the -h option.
 */
namespace BackEnd.Tests;

public class CliCommandTests
{
    [Fact]
    public void AnswersHelpUnknownCommandsTooFewArgumentsAndMissingConsumer()
    {
        var output = Cli.Run("help; frobnicate; create 1; subscribe; connect; quit", "-c");

        Assert.Contains("Valid commands:", output);
        Assert.Contains("Unknown command 'frobnicate'", output);
        // Both 'create 1' and the bare 'subscribe' lack arguments, so the message must occur
        // exactly twice.
        Assert.Equal(2, output.Split("Too few arguments to command").Length - 1);
        Assert.Contains("No consumer exists, use create command first", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void EndOfInputEndsTheProgram()
    {
        var output = Cli.Run("help", "-c");

        Assert.Contains("Exiting...", output);
    }

    [Fact]
    public void OptionHelpListsTheOptions()
    {
        var output = Cli.Run("quit", "-h");

        Assert.Contains("console-logging", output);
        Assert.Contains("dispatch-prefix", output);
    }
}
