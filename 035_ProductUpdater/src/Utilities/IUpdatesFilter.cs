using ProductUpdater.Items;
using System.Collections.Generic;

namespace ProductUpdater.Utilities;

/// <summary>
/// Фильтр обновлений списка IUpdate.
/// </summary>
public interface IUpdatesFilter
{
    /// <summary>
    /// Применить фильтрацию к списку обновлений.
    /// </summary>
    /// <param name="list">Список обновлений, к которому применяется фильтр.</param>
    /// <returns>Список обновлений.</returns>
    List<IUpdate> Filter(List<IUpdate> list);
}
