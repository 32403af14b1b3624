/*
 * Marks the update steps that change the database. Updater commits or rolls back these steps
 * before all others; each one is also ITransactional.
 */
namespace Updater2;

internal interface IDbTask
{
}
