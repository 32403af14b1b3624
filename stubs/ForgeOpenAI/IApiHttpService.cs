// Stand-in for the OpenAI client library (not served on NuGet): the HTTP service type that 025 names
// when it registers the HTTP client "Forge.OpenAI" (017's OpenAI engine sends its requests through that client).
namespace Forge.OpenAI.Interfaces.Infrastructure;

public interface IApiHttpService
{
}
