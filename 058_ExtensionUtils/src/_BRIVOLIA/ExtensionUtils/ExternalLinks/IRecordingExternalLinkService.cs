/*
 * Contract that turns a file path into a token valid for a given span, and a token back into a
 * file.
 */
using System;

namespace _BRIVOLIA.ExtensionUtils.ExternalLinks
{
    public interface IRecordingExternalLinkService
    {
        string GetTokenFromFile(string filePath, TimeSpan validFor);
        string GetFileFromToken(string token);
    }
}
