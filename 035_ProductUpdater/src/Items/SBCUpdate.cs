/*
 * Wraps an SBC and one of its pending SbcUpdate records as an update item, so it can be listed
 * with the other updates. Names, versions and descriptions are read live from those two objects,
 * and most setters reject writes with NotSupportedException. The item always reports itself as out
 * of date. Installing it only runs the callback given to the constructor; this class downloads
 * nothing itself.
 */
using _BRIVOLIA.SBC;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Items
{
    public class SBCUpdate : IUpdate, IUpdateType
    {
        private readonly _BRIVOLIA.SBC.SBC _sbc;
        private readonly SbcUpdate _update;

        private readonly System.Action _triggerUpdate;

        public SBCUpdate(_BRIVOLIA.SBC.SBC sbc, _BRIVOLIA.SBC.SbcUpdate update, System.Action triggerUpdate)
        {
            _sbc = sbc;
            _update = update;
            _triggerUpdate = triggerUpdate;

            Guid = System.Guid.NewGuid();
        }

        public string Image
        {
            get { return ""; }
            set { }
        }

        public string LocalVersion
        {
            get { return _sbc.RunTimeData?.GetVersion(); }
            set { throw new System.NotSupportedException(); }
        }

        public string ServerVersion
        {
            get { return _update.stVersion; }
            set { throw new System.NotSupportedException(); }
        }

        public string Description
        {
            get { return _update.Description; }
            set { throw new System.NotSupportedException(); }
        }

        public string DescriptionLink
        {
            get { return _update.DescriptionLink?.Text; }
            set { throw new System.NotSupportedException(); }
        }

        public System.Guid Guid { get; }

        public string Filename
        {
            get { return _update.ResourceName; }
        }

        public string Category
        {
            get { return "sbc"; }
            set { throw new System.NotSupportedException(); }
        }

        public bool Ignore
        {
            get { return false; }
            set { throw new System.NotSupportedException(); }
        }

        public string Name
        {
            get { return _sbc.DisplayName; }
            set { throw new System.NotSupportedException(); }
        }

        public bool OutOfDate
        {
            // Always true, whatever LocalVersion and ServerVersion hold, so every wrapped update
            // is offered.
            get { return true; }
        }

        /// <summary>
        /// Returns null rather than the empty array that Update uses when it has no pbx_version
        /// restriction.
        /// </summary>
        public System.Version[] PbxVersions => null;

        public Utilities.UpdateType UpdateType
        {
            get { return Utilities.UpdateTypeUtilites.GetUpdateType(_update.Type); }
            set { throw new System.NotSupportedException(); }
        }

        public bool IsShownInCounter()
        {
            return true;
        }

        /// <summary>
        /// Left empty because LocalVersion is read from _sbc each time it is requested, so there is
        /// nothing to cache.
        /// </summary>
        public void ReadLocalVersion(string baseDir, string category, Services.IUpdateHandler updateService)
        {
        }

        public async Task UpdateAsync(Services.IUpdateHandler updater, CancellationToken cancellationToken)
        {
            // All update work is left to the callback. The returned task completes as soon as the
            // callback returns.
            _triggerUpdate();
        }
    }
}
