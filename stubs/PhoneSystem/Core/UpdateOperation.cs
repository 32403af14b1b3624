// Stand-in for the configuration object model: kind of change a notification reports.
namespace SOLLAVEX.Configuration;

public enum UpdateOperation
{
    Inserted,
    Updated,
    Deleted,
    StartTransaction,
    EndTransaction,
    Delete = Deleted,
    Remove = Deleted,
    Add = Inserted,
    Update = Updated,
    // names of other revisions (025)
    inserted = Inserted,
    updated = Updated,
    deleted = Deleted,
    Create = Inserted,
    Added = Inserted,
    Edit = Updated,
    Modified = Updated,
    eUpdateDelete = Deleted,
}
