/*
 * Tells where a configuration file is loaded from: a URL or the file system.
 */
namespace PostInstall;

public enum ConfigFileSourceType
{
    Url,
    FileSystem,
}
