/*
 * Describes a phone model's user agent, links, SBC ability and logo limits; a DefaultLogo makes
 * the logo customizable and limits uploads to its extension.
 */
using System;
using System.IO;

namespace SOLLAVEX.Configuration.Templates
{
    public class ModelInfo
    {
        public string? URL { get; init; }
        public required string UA { get; init; }
        public required string InterfaceLink { get; init; }
        public string? DefaultLogo { get; init; }
        public uint LogoWidth { get; init; }
        public uint LogoHeight { get; init; }
        public int BitDepth { get; init; }

        public bool IsLogoCustomizable => DefaultLogo != null;

        public string[] LogoFileExtensionAllowed
        {
            get
            {
                // An empty DefaultLogo still counts as customizable but allows no extension.
                if (!string.IsNullOrEmpty(DefaultLogo))
                {
                    return new[] { Path.GetExtension(DefaultLogo) };
                }

                return Array.Empty<string>();
            }
        }

        public bool CanBeSBC { get; init; }
    }
}
