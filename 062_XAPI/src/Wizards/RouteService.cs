/*
 * Reads and writes the four time-based routes of a DN: holidays, office hours, out of office and
 * break. The writer updates each route section that is present in the model. For each one it sets
 * the prompt flag, the prompt path through RelPromptPath and the destination through the
 * destination writer, and any sub-field left null stays unchanged. The readers build an XRoute
 * holding the stored flag, the prompt file name only, and the destination converted by the
 * destination reader. The ring group reader and writer share this service for these routes.
 */
using ExtensionUtils.Tenants;
using System.IO;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI.Wizards
{
    /// <summary>
    /// Holds only injected services, so one instance can serve many DNs.
    /// </summary>
    internal class RouteService
    {
        private readonly IReaderService<Destination, XDestination> destReader;
        private readonly ITenant _tenant;
        private readonly IDestinationWriter _destWriter;
        private readonly IPhoneSystem _phoneSystem;

        public RouteService(IReaderService<Destination, XDestination> destReader, ITenant tenant, IPhoneSystem phoneSystem, IDestinationWriter destWriter)
        {
            this.destReader = destReader;
            _tenant = tenant;
            _destWriter = destWriter;
            _phoneSystem = phoneSystem;
        }

        /// <summary>
        /// The four sections are independent, and each one is skipped entirely when absent from the
        /// model. Errors from the destination writer are reported under nested paths such as
        /// HolidaysRoute then Route.
        /// </summary>
        public void ToPhoneSystem(ModelStack state, DN group, IRouter model)
        {
            if (model.HolidaysRoute is { } holidaysRoute)
            {
                if (holidaysRoute.IsPromptEnabled is { } holidayPromptEnabled)
                    group.HolidaysRoutePromptEnabled = holidayPromptEnabled;
                // RelPromptPath converts the client's prompt name into the stored form; the
                // readers later strip it back to a file name.
                if (holidaysRoute.Prompt is { } holidayPrompt)
                    group.HolidaysRoutePrompt = _tenant.RelPromptPath(_phoneSystem, holidayPrompt);
                if (holidaysRoute.Route is { } holidayRoute)
                {
                    // The value returned by the destination writer replaces the stored holidays
                    // route.
                    group.HolidaysRoute = _destWriter.ToPhoneSystem(state.Next(nameof(model.HolidaysRoute)).Next(nameof(holidaysRoute.Route)),
                        group,
                        holidayRoute);
                }
            }

            if (model.OfficeRoute is { } officeRoute)
            {
                if (officeRoute.IsPromptEnabled is { } officePromptEnabled)
                    group.OfficeHoursRoutePromptEnabled = officePromptEnabled;
                if (officeRoute.Prompt is { } officePrompt)
                    group.OfficeHoursRoutePrompt = _tenant.RelPromptPath(_phoneSystem, officePrompt);
                if (officeRoute.Route is { } officeDestination)
                {
                    // The office-hours destination is written the same way as the holidays one,
                    // with errors reported under OfficeRoute then Route.
                    group.OfficeHoursRoute = _destWriter.ToPhoneSystem(state.Next(nameof(model.OfficeRoute)).Next(nameof(officeRoute.Route)),
                        group,
                        officeDestination);
                }
            }

            if (model.OutOfOfficeRoute is { } outRoute)
            {
                if (outRoute.IsPromptEnabled is { } outPromptEnabled)
                    group.OutOfOfficeHoursRoutePromptEnabled = outPromptEnabled;
                if (outRoute.Prompt is { } outPrompt)
                    group.OutOfOfficeHoursRoutePrompt = _tenant.RelPromptPath(_phoneSystem, outPrompt);
                if (outRoute.Route is { } outDestination)
                {
                    // The out-of-office destination is written the same way, with errors reported
                    // under OutOfOfficeRoute then Route.
                    group.OutOfOfficeHoursRoute = _destWriter.ToPhoneSystem(state.Next(nameof(model.OutOfOfficeRoute)).Next(nameof(outRoute.Route)),
                        group,
                        outDestination);
                }
            }

            if (model.BreakRoute is { } breakRoute)
            {
                if (breakRoute.IsPromptEnabled is { } breakPromptEnabled)
                    group.BreakTimeRoutePromptEnabled = breakPromptEnabled;
                if (breakRoute.Prompt is { } breakPrompt)
                    group.BreakTimeRoutePrompt = _tenant.RelPromptPath(_phoneSystem, breakPrompt);
                if (breakRoute.Route is { } breakDestination)
                {
                    // The break destination is written the same way, with errors reported under
                    // BreakRoute then Route.
                    group.BreakTimeRoute = _destWriter.ToPhoneSystem(state.Next(nameof(model.BreakRoute)).Next(nameof(breakRoute.Route)),
                        group,
                        breakDestination);
                }
            }
        }

        /// <summary>
        /// Path.GetFileName returns null for a null path, so a DN with no office-hours prompt gives
        /// a null Prompt.
        /// </summary>
        public XRoute OfficeHoursToXAPI(DN dn)
        {
            return new XRoute
            {
                IsPromptEnabled = dn.OfficeHoursRoutePromptEnabled,
                Prompt = Path.GetFileName(dn.OfficeHoursRoutePrompt),
                Route = destReader.ToXAPI(dn.OfficeHoursRoute)
            };
        }
        /// <summary>
        /// The break-time counterpart of OfficeHoursToXAPI, with the same null and file-name
        /// handling.
        /// </summary>
        public XRoute BreakTimeToXAPI(DN dn)
        {
            return new XRoute
            {
                IsPromptEnabled = dn.BreakTimeRoutePromptEnabled,
                Prompt = Path.GetFileName(dn.BreakTimeRoutePrompt),
                Route = destReader.ToXAPI(dn.BreakTimeRoute)
            };
        }

        /// <summary>
        /// The holidays counterpart of OfficeHoursToXAPI, with the same null and file-name
        /// handling.
        /// </summary>
        public XRoute HolidaysToXAPI(DN dn)
        {
            return new XRoute
            {
                IsPromptEnabled = dn.HolidaysRoutePromptEnabled,
                Prompt = Path.GetFileName(dn.HolidaysRoutePrompt),
                Route = destReader.ToXAPI(dn.HolidaysRoute)
            };
        }

        /// <summary>
        /// The out-of-office counterpart of OfficeHoursToXAPI, with the same null and file-name
        /// handling.
        /// </summary>
        public XRoute OutOfOfficeHoursToXAPI(DN dn)
        {
            return new XRoute
            {
                IsPromptEnabled = dn.OutOfOfficeHoursRoutePromptEnabled,
                Prompt = Path.GetFileName(dn.OutOfOfficeHoursRoutePrompt),
                Route = destReader.ToXAPI(dn.OutOfOfficeHoursRoute)
            };
        }
    }
}
