/*
 * Narrows updates to those whose file name is the FXS template file of some registered
 * multi-account device, so templates for hardware not in use are dropped. Both sides are
 * upper-cased, so matching ignores case.
 */
using ProductUpdater.Items;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SOLLAVEX.Configuration.Templates;

namespace ProductUpdater.Utilities;

public class FxsFilter : IUpdatesFilter
{
    private readonly ITemplatesFactory templatesFactory;
    private readonly IMultiaccountDeviceRepository multiaccountDeviceRepository;

    public FxsFilter(ITemplatesFactory templatesFactory,
        IMultiaccountDeviceRepository multiaccountDeviceRepository)
    {
        this.templatesFactory = templatesFactory;
        this.multiaccountDeviceRepository = multiaccountDeviceRepository;
    }

    public List<IUpdate> Filter(List<IUpdate> list)
    {
        var multiaccountDevices = this.multiaccountDeviceRepository.GetAll();
        // Each device's brand and model resolve to its template; a device with no template gives
        // null, which is removed before the set is built.
        var files = multiaccountDevices
            .Select(d =>
            {
                var template = this.templatesFactory.GetFxsTemplate(d.Brand, d.Model);
                return template?.TemplateFilename.ToUpperInvariant();
            }).Where(t => t != null).Distinct().ToImmutableHashSet();

        return list.Where(i => files.Contains(i.Filename.ToUpperInvariant())).ToList();
    }
}
