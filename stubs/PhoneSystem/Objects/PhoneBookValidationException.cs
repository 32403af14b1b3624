// Stand-in for the configuration object model: a phone book entry field with an invalid value.
namespace SOLLAVEX.Configuration;

public class PhoneBookValidationException : Exception
{
    public string Field { get; }

    public PhoneBookValidationException(string field, string message = null)
        : base(message ?? $"Invalid value of {field}") => Field = field;
}
