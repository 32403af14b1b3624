/*
 * Registers the filesystem services with Autofac. The filesystem factory and the FTP client
 * factory are shared singletons, and the FTP and bucket filesystems get a new instance per
 * resolution. The SharePoint filesystem is one shared instance, and the remote storage service is
 * registered under all its interfaces.
 */
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Filesystem.FTP;
using _BRIVOLIA.Filesystem.GoogleBuckets;
using _BRIVOLIA.Filesystem.SharePoint;
using Autofac;
using Module = Autofac.Module;

namespace _BRIVOLIA.Filesystem.Autofac
{
    public class FilesystemModule : Module
    {
        #region Methods
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<FilesystemFactory>().As<IFilesystemFactory>().SingleInstance();
            builder.RegisterType<FtpClientFactory>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<FtpFilesystem>().AsSelf();
            builder.RegisterType<SharePointFileSystem>().AsSelf().SingleInstance();
            builder.RegisterType<GbFileSystem>().AsSelf();
            builder.RegisterType<RemoteStorageService>().AsImplementedInterfaces();
        }
        #endregion
    }
}
