/*
 * Public operations on entries: listing, lookup by ID or by link-or-address, and creation with
 * default settings. Editing returns the changed fields, and entries can also be deleted and have
 * configuration pushed to a device.
 */
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.SBC
{
    public interface ISbcService
    {
        IEnumerable<SBC> Entries { get; }
        SBC Create(string name, string description, string password, Group group, string phoneMac, string phoneOwner);
        SBC CreateXAPI(Statistics stat, string name, string displayName, string password, string group);
        Dictionary<string, Setting> Edit(SBC sbc, ISbcUpdateModel updateModel);
        SBC Get(string id);
        void Delete(string id);
        void PushConfig(SBC id);
        SBC ResolveSbcGeneric(string idOrIp);
    }
}
