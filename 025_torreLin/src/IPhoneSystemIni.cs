/*
 * Exposes a single parameterless Initialize method for its registered implementation.
 */
namespace _torreLin;

internal interface IPhoneSystemIni
{
    void Initialize();
}
