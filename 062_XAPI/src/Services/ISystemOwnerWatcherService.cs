/*
 * Reports whether the system currently has an owner.
 */
namespace XAPI.Services
{
    public interface ISystemOwnerWatcherService
    {
        public bool HasSystemOwner { get; }
    }
}
