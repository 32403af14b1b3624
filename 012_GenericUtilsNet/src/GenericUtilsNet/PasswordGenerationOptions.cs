using System;

namespace GenericUtilsNet
{
    /// <summary>
    /// Characters a generated password is made of. Each class that is set appears at least once
    /// (when the length allows); with no class set the password is alphanumeric.
    /// The other names are the ones callers use for the same sets.
    /// </summary>
    [Flags]
    public enum PasswordGenerationOptions
    {
        Default = 0,
        Lowercase = 0x01,
        Uppercase = 0x02,
        Digits = 0x04,
        Symbols = 0x08,
        /// <summary>The first character is an upper case letter.</summary>
        StartWithUppercase = 0x10,

        LowerCase = Lowercase,
        UpperCase = Uppercase,
        AZ = Uppercase,
        Number = Digits,
        AlsoDigits = Digits,
        Letters = Lowercase | Uppercase,
        AllCharactersUpper = Uppercase | Digits,
        AlphaNumeric = Lowercase | Uppercase | Digits,
        Alphanumeric = AlphaNumeric,
        Alphanumerical = AlphaNumeric,
        Alphanumerics = AlphaNumeric,
        BothNumberAndCharacter = AlphaNumeric,
        DigitRequired = AlphaNumeric,
        IncludeLowercaseLetters = AlphaNumeric,
        NumbersAndChars = AlphaNumeric,
        UseChars = AlphaNumeric,
        UseComplexWords = AlphaNumeric | Symbols,
    }
}
