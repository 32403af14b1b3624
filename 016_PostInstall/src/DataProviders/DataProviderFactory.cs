/*
 * Builds the wizard's input providers from one shared console wrapper and console edit mode, both
 * set through required init properties. Each text-based provider wraps a fresh string provider,
 * and password input is used only by CreatePasswordProvider. Each call therefore yields an
 * independent prompt with its own suggested value. Option selectors take the console wrapper
 * directly and no edit mode.
 */
namespace PostInstall.DataProviders;

using System;

/// <summary>
/// Helper factory for data input providers
/// </summary>
internal sealed class DataProviderFactory : IDataProviderFactory
{
    public required IConsoleWrapper ConsoleWrapper { get; init; }

    public required IConsoleEditMode ConsoleEditMode { get; init; }

    public StringProvider CreateStringProvider(string greetings, string shortDescription) => 
        new StringProvider(
            greetings,
            shortDescription, 
            isPassword: false,
            this.ConsoleWrapper,
            this.ConsoleEditMode);

    public StringProvider CreatePasswordProvider(string greetings, string shortDescription) => 
        new StringProvider(
            greetings,
            shortDescription, 
            isPassword: true,
            this.ConsoleWrapper,
            this.ConsoleEditMode);

    public DomainNameProvider CreateDomainNameProvider(
        string greetings, 
        string shortDescription,
        Func<string, bool> validator) =>
        new DomainNameProvider(this.CreateStringProvider(greetings, shortDescription), validator);

    public ExtensionNumberProvider CreateExtensionNumberProvider(string greetings, string shortDescription) =>
        new ExtensionNumberProvider(this.CreateStringProvider(greetings, shortDescription));

    public EmailProvider CreateEmailProvider(string greetings, string shortDescription, bool canBeEmpty, int maxLength)
    {
        return new EmailProvider(
            this.CreateStringProvider(greetings, shortDescription),
            canBeEmpty,
            maxLength);
    }

    /// <summary>
    /// A null column limit means the number of columns is not capped.
    /// </summary>
    public OptionSelector<T> CreateOptionSelector<T>(string greetings, int? maxColumnsCount = null) => 
        new OptionSelector<T>(greetings, this.ConsoleWrapper, maxColumnsCount);
}
