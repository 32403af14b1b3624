/*
 * Defines the common shape of every wizard question. CheckBeforeRequest decides whether the
 * question can be settled or skipped without asking, and RequestData asks, returning null on
 * success or a Repeat to ask again. Each request carries a fixed code and two virtual flags.
 */
namespace PostInstall;

/// <summary>
/// Реализует базовое поведение для запросов
/// </summary>
public abstract class RequestBase
{
    /// <summary>
    /// Set once by the constructor and exposed read-only through RequestCode.
    /// </summary>
    private string requestCode;

    /// <summary>
    /// Проверяет возможность пропустить этот запрос
    /// </summary>
    /// <param name="console">Консоль</param>
    /// <param name="settings">Настройки установщика</param>
    /// <returns>false - не требуется пропускать запрос, иное - переход</returns>
    public abstract dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings);

    /// <summary>
    /// Derived classes return null on success and a Repeat, often carrying their RequestCode, when
    /// the input must be given again.
    /// </summary>
    public abstract dynamic RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string? existingValue);

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="requestCode">Код запроса</param>
    protected RequestBase(string requestCode)
    {
        this.requestCode = requestCode;
    }

    /// <summary>
    /// Код для сопоставления с файлом конфигурации и формирования записи в файле сохранения результата
    /// </summary>
    public string RequestCode
    {
        get
        {
            return requestCode;
        }
    }

    /// <summary>
    /// Возвращает или задает значение, указывающее, необходимо ли выходить при неудаче.
    /// </summary>
    public virtual bool QuitOnFailure { get; set; }

    /// <summary>
    /// Off by default. PortRequest turns it on, and SetupConfigPathRequest overrides it; both
    /// refuse to prompt while it is off and no answer exists.
    /// </summary>
    public virtual bool IsManualInputAllowed { get; set; }
}
