/*
 * Holds one menu entry for an option selector: the display name and text, the code matched against
 * answers, an optional transition, and the typed value that selection callbacks write into the
 * settings.
 */
namespace PostInstall;

/// <summary>
/// Вариант ответа
/// </summary>
internal sealed class Option<SettingType>
{
    /// <summary>
    /// Выводимое имя
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Выводимый текст
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Переход, в случае выбора
    /// </summary>
    public dynamic? Transition { get; init; }

    /// <summary>
    /// Код в ответах
    /// </summary>
    public string Code { get; init; }

    /// <summary>
    /// This is the value handed to the selection callback; for example, it is 4 for the four-digit
    /// extension option.
    /// </summary>
    public required SettingType SelectedValue { get; init; }

    public bool HiddenOnUi { get; init; }
}
