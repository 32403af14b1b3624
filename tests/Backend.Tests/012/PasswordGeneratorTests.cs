/*
 * Checks the random password generator against its length range and character-class options, and
 * checks the password policy against fixed examples. Generation runs twenty times because each
 * call is random and one lucky result would prove little.
 */
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part012;

public class PasswordGeneratorTests
{
    [Fact]
    public void GenerateRandomPassword_HonoursLengthAndCharacterClasses()
    {
        for (int i = 0; i < 20; i++)
        {
            var pin = PasswordGenerator.GenerateRandomPassword(6, 6, PasswordGenerationOptions.Digits);
            Assert.Matches("^[0-9]{6}$", pin);

            // With no options the result is letters and digits of length 10 to 16, and a digit, an
            // upper-case letter and a lower-case letter must each appear.
            var alnum = PasswordGenerator.GenerateRandomPassword(10, 16);
            Assert.InRange(alnum.Length, 10, 16);
            Assert.Matches("^[A-Za-z0-9]+$", alnum);
            Assert.Contains(alnum, char.IsDigit);       // every class of the set appears
            Assert.Contains(alnum, char.IsUpper);
            Assert.Contains(alnum, char.IsLower);

            var lower = PasswordGenerator.GenerateRandomPassword(10, 10, PasswordGenerationOptions.Lowercase | PasswordGenerationOptions.Number);
            Assert.Matches("^[a-z0-9]{10}$", lower);

            // StartWithUppercase puts a capital first and still mixes digits into the rest.
            var upperFirst = PasswordGenerator.GenerateRandomPassword(12, 12, PasswordGenerationOptions.StartWithUppercase);
            Assert.True(char.IsUpper(upperFirst[0]));
            Assert.Contains(upperFirst, char.IsDigit);

            // UseComplexWords adds at least one character that is neither letter nor digit.
            Assert.Contains(PasswordGenerator.GenerateRandomPassword(12, 12, PasswordGenerationOptions.UseComplexWords), c => !char.IsLetterOrDigit(c));
        }
        // A minimum above the maximum is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => PasswordGenerator.GenerateRandomPassword(8, 4));
    }

    [Fact]
    public void PasswordPolicy_NeedsDigitUpperLowerAndLength()
    {
        // Length bounds by example: 10 characters pass while 9 and 51 fail, and a digit, an
        // upper-case and a lower-case letter are each required.
        Assert.True(PasswordGenerator.IsPasswordValid("Abcdefgh12"));
        Assert.False(PasswordGenerator.IsPasswordValid("Abcdefg12"));              // 9 chars
        Assert.False(PasswordGenerator.IsPasswordValid("abcdefgh12"));             // no upper case
        Assert.False(PasswordGenerator.IsPasswordValid("Abcdefghij"));             // no digit
        Assert.False(PasswordGenerator.IsPasswordValid("Ab1" + new string('x', 48))); // 51 chars
        // IsPasswordStrong has no such upper limit: the same 51 characters pass. Null gives false
        // rather than throwing.
        Assert.True(PasswordGenerator.IsPasswordStrong("Ab1" + new string('x', 48)));
        Assert.False(PasswordGenerator.IsPasswordStrong(null));

        Assert.True(PasswordGenerator.IsPasswordValid(PasswordGenerator.DefaultPassword()));
        Assert.Matches("^[0-9]+$", PasswordGenerator.Pin());
        // Two calls give different ids.
        Assert.NotEqual(PasswordGenerator.DefaultAuthId(), PasswordGenerator.DefaultAuthId());
    }
}
