/*
 * Plain holder for the folder handles a backup or support-info run reads from or writes to, one
 * nullable FsFolder per data area. Nothing here fills or checks them. Callers must allow for any
 * property being null, as the support-info custom-templates task does with
 * ProvisioningAndFirmware.
 */
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Filesystem.Local;

namespace _BRIVOLIA.BackupRestore
{
    public class BackupFolders
    {
        public FsFolder? ProvisioningAndFirmware { get; set; }
        public FsFolder? Prompts { get; set; }
        public FsFolder? VoiceMails { get; set; }
        public FsFolder? Recordings { get; set; }
        public FsFolder? Templates { get; set; }
        public FsFolder? FaxData { get; set; }
        public FsFolder? Certificates { get; set; }
        public FsFolder? WallboardSettings { get; set; }
        public FsFolder? VadFolder { get; set; }
        public FsFolder? HotelModule { get; set; }
        public FsFolder? WmDocuments { get; set; }
        public FsFolder? CrmIntegration { get; set; }
        public FsFolder? ReportsLogo { get; set; }
        public FsFolder? ProfilePictures { get; set; }
        public FsFolder? ChatFiles { get; set; }
    }
}
