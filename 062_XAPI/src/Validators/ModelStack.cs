/*
 * Builds model-state keys for nested fields and array items, so an error found deep in a request
 * lands under a path such as Agents[2].Number. Each Next returns a new stack with a longer
 * position and leaves the current one unchanged, while every stack shares the same
 * ModelStateDictionary.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace XAPI.Validators;

public struct ModelStack(ModelStateDictionary state, string position = "")
{
    private readonly ModelStateDictionary _state = state;
    private readonly string _position = position;
    public readonly void AddModelError(string message) =>
        _state.AddModelError(_position, message);

    public void AddModelError(string fieldName, string message) =>
        Next(fieldName).AddModelError(message);

    public void AddModelError(int arrayIndex, string message) =>
        Next(arrayIndex).AddModelError(message);

    /// <summary>
    /// At the root an index stands alone, as "[0]". Below the root it is appended with no dot, as
    /// "Agents[0]".
    /// </summary>
    public readonly ModelStack Next(int arrayIndex) => new(_state, string.IsNullOrEmpty(_position) ? $"[{arrayIndex}]" : $"{_position}[{arrayIndex}]");
    public readonly ModelStack Next(string fieldName) => new(_state, string.IsNullOrEmpty(_position) ? fieldName : _position + "." + fieldName);
}
