/*
 * Wraps console input and output behind an interface; the providers treat a null result from any
 * read method as going back.
 */
namespace PostInstall;

public interface IConsoleWrapper
{
    int WindowWidth { get; }

    void WriteLine(string message);

    void WriteHighlight(string message);

    void Write(string message);

    void WriteLine();

    string? ReadKeyAndWriteLine(string defaultValue);

    string? ReadLineWithEsc(string defaultValue);

    string? ReadLine();

    void ReadKey();

    string? ReadPassword(string defaultValue);
}
