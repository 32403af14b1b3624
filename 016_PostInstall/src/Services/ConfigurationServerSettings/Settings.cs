/*
 * Holds the connection values read from the ini file.
 */
namespace PostInstall.Services.ConfigurationServerSettings;

public readonly record struct Settings(string Host, int Port, string User, string Password);
