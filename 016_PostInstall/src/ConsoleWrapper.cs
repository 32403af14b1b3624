/*
 * Wraps the system console for the installer's prompts, mirroring written text and typed input to
 * the logger. The input readers return null on Escape, which sets a cancel apart from an empty
 * answer. Password input is masked on screen and kept out of the log.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;

namespace PostInstall;

internal sealed class ConsoleWrapper(ILogger<ConsoleWrapper> logger) : IConsoleWrapper
{
    public int WindowWidth => Console.WindowWidth;

    public void WriteHighlight(string message)
    {
        // The previous colour is restored afterwards so later output is not left green. The text
        // is also logged through Write.
        var fg = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Green;
        Write(message);
        Console.ForegroundColor = fg;
    }

    public void WriteLine(string message)
    {
        logger.LogInformation("{Message}", message);
        Console.WriteLine(message);
    }

    public void Write(string message)
    {
        logger.LogInformation("{Message}", message);
        Console.Write(message);
    }

    public void WriteLine() => Console.WriteLine();

    public string ReadKeyAndWriteLine(string defaultValue)
    {
        if (!string.IsNullOrWhiteSpace(defaultValue))
        {
            // Shows the default and moves the cursor back onto its last character, so a single key
            // press appears to replace it. Enter returns the default unchanged.
            Console.Write(defaultValue);
            Console.CursorLeft--;
        }
        var k = Console.ReadKey(true);
        if (k.Key == ConsoleKey.Enter) return defaultValue;

        var s = k.KeyChar.ToString();
        logger.LogInformation("{Message} {Data}", Strings.Get("USER_INPUT"), s);

        // Escape is logged before this check, then returns null without echoing.
        if (k.Key == ConsoleKey.Escape) return null;

        Console.WriteLine(s);

        return s;
    }

    public string ReadLine()
    {
        var str = Console.ReadLine();
        logger.LogInformation("{Message} {Data}", Strings.Get("USER_INPUT"), str);
        return str;
    }
    public void ReadKey()
    {
        Console.ReadKey();
    }

    public string ReadLineWithEsc(string defaultValue) => ReadLineWithEsc(false, defaultValue);

    /// <summary>
    /// The default is preloaded into the buffer, so Backspace can erase it like typed text. Among
    /// control keys only Escape, Enter and Backspace are acted on; the others are ignored.
    /// </summary>
    private string ReadLineWithEsc(bool password, string defaultValue)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(defaultValue))
        {
            sb.Append(defaultValue);
            if (password) Console.Write(new string('*', defaultValue.Length));
            else Console.Write(defaultValue);
        }
        while (true)
        {
            var k = Console.ReadKey(true);
            if (k.Key == ConsoleKey.Escape)
                return null;
            if (char.IsControl(k.KeyChar))
            {
                if (k.Key == ConsoleKey.Enter)
                    break;
                else if (k.Key == ConsoleKey.Backspace && sb.Length > 0)
                {
                    sb.Remove(sb.Length - 1, 1);
                    // At column 0 the character to erase is on the previous row, so the cursor
                    // moves to that row's last cell and blanks it. Writing there advances the
                    // cursor onto the next row, so it steps back up and left again.
                    if (Console.CursorLeft == 0)
                    {
                        Console.CursorTop--;
                        Console.CursorLeft = Console.BufferWidth - 1;
                        Console.Write(' ');
                        Console.CursorTop--;
                        Console.CursorLeft = Console.BufferWidth - 1;
                    }
                    else Console.Write("\b \b");
                }
            }
            else
            {
                sb.Append(k.KeyChar);
                Console.Write(password ? "*" : k.KeyChar.ToString());
                continue;
            }
        };
        // In password mode the input is only masked with asterisks and never logged.
        if (!password)
            logger.LogInformation("{Message} {Data}", Strings.Get("USER_INPUT"), sb);
        Console.WriteLine();
        return sb.ToString();
    }

    public string ReadPassword(string defaultValue) => ReadLineWithEsc(true, defaultValue);
}
