/*
 * Serves a read-only, OData-queryable list of countries, built once from the country directory
 * data and copied into XCountry objects.
 */
using System.Collections.Generic;
using System.Linq;
using GenericUtilsNet;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Models;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)] //Ignoring in API
    [ElectronCorsPolicy]
    public class CountriesController : ODataController
    {
        #region Private Variables

        /// <summary>
        /// Static and built when the type is first used, so every request shares one array. It
        /// flattens AllCountries' grouped values into a single list and copies only the listed
        /// fields.
        /// </summary>
        private static readonly XCountry[] _countries =
            GenericUtilsNet.Directories.Countries.AllCountries.Values.SelectMany(c => c)
            .Select(value =>
                new XCountry()
                {
                    Name = value.Name,
                    Continent = value.Continent,
                    VoicemailNo = value.VoicemailNo,
                    ExitCode = value.ExitCode,
                    CountryCode = value.CountryCode,
                    CountryCodes = value.CountryCodes,
                    DownloadUrl = value.DownloadUrl,
                    StunServer = value.StunServer,
                    ErpCode = value.ErpCode,
                    ParentErpCode = value.ParentErpCode,
                    WebMeetingZone = value.WebMeetingZone
                })
            .ToArray();
        #endregion

        #region Public Metods
        /// <summary>
        /// Gives access to a list of all countries
        /// </summary>
        [EnableQuery]
        public IEnumerable<XCountry> Get() => _countries;
        #endregion
    }
}
