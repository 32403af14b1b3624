/*
 * Creates console input providers, each from a greeting and a short description; the email, domain
 * and option variants take extra limits or a validator.
 */
using System;

namespace PostInstall.DataProviders;

interface IDataProviderFactory {
	StringProvider CreateStringProvider(string greetings, string shortDescription);
	/// <summary>
	/// Password input returns the same StringProvider type as plain string input.
	/// </summary>
	StringProvider CreatePasswordProvider(string greetings, string shortDescription);
	ExtensionNumberProvider CreateExtensionNumberProvider(string greetings, string shortDescription);
	EmailProvider CreateEmailProvider(string greetings, string shortDescription, bool canBeEmpty, int maxLength);
	/// <summary>
	/// The validator maps the entered text to a true or false result.
	/// </summary>
	DomainNameProvider CreateDomainNameProvider(string greetings, string shortDescription, Func<string, bool> validator);
	/// <summary>
	/// maxColumnsCount is optional and null when callers leave it out.
	/// </summary>
	OptionSelector<T> CreateOptionSelector<T>(string greetings, int? maxColumnsCount = null);
}
