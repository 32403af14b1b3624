/*
 * Prints a cyan text banner to the console, followed by two localized lines.
 */
namespace PostInstall.Services
{
    public static class LogoPrinter
    {
        public static void Print()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine(@"        _____ _______  __");
            Console.WriteLine(@"       |__  // ____/ |/ /");
            Console.WriteLine(@"        /_ </ /    |   / ");
            Console.WriteLine(@"      ___/ / /___ /   |  ");
            Console.WriteLine(@"     /____/\____//_/|_|  ");
            // The color is reset before the localized lines. Those lines need
            // Strings.LoadLocalizedStrings to have run, or Get throws KeyNotFoundException.
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine($"{Strings.Get("P_B_X_CONFIGURATION_MANAGER")}");
            Console.WriteLine($"{Strings.Get("CONSOLE_HELP_LINK")}");
            Console.WriteLine();
        }
    }
}
