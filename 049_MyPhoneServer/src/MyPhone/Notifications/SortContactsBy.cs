/*
 * Gives the contact sort keys FirstName 1, LastName 2 and Number 3. With no 0 member, an unset
 * value matches none of them.
 */
namespace MyPhone.Notifications;

using System.ComponentModel.DataAnnotations;
[ProtoBuf.ProtoContract(Name = @"SortContactsBy")]
public enum SortContactsBy
{

    [ProtoBuf.ProtoEnum(Name = @"FirstName", Value = 1)]
    FirstName = 1,
    [ProtoBuf.ProtoEnum(Name = @"LastName", Value = 2)]
    LastName = 2,
    [ProtoBuf.ProtoEnum(Name = @"Number", Value = 3)]
    Number = 3
}
