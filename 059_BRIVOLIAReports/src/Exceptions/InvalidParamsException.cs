/*
 * Parameterless exception type that is visible only inside this assembly.
 */
namespace _BRIVOLIA.Reports.Exceptions
{
    internal class InvalidParamsException : Exception
    {
        public InvalidParamsException()
        {
        }
    }
}
