/*
 * Writes support information to a stream and reports health details: counts and lists of phones on
 * custom templates or unsupported firmware, the presence of unsupported trunks, and named logging
 * actions that each write to a StreamWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using XAPI.Models;

namespace XAPI.Services
{
    public interface ISupportInfoService
    {
        Task GenerateSupportInfo( Stream stream );
        bool HasUnsupportedTrunks();
        int CustomPhoneTemplatesCount();
        bool HasCustomPhoneTemplate();
        int UnsupportedFirmwaresCount();
        bool HasUnsupportedFirmwares();
        XSystemHealthPhoneInfo [] GetCustomTemplatesPhones();
        IEnumerable<XSystemHealthPhoneInfo> GetUnsupportedFirmwares();
        Dictionary<string, Action<StreamWriter>> GetExtraLoggingDynamicActions();
    }
}
