/*
 * Reports a call's quality state, either all good or where a problem lies, as protobuf values
 * numbered 0 to 10.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"Quality")]
    public enum Quality
    {

        /// <summary>
        /// UnknownQuality is 0 and is the default. AllGood is 1, so no value tested against 0 alone
        /// tells good from unknown.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"UnknownQuality", Value = 0)]
        UnknownQuality = 0,
        [ProtoBuf.ProtoEnum(Name = @"AllGood", Value = 1)]
        AllGood = 1,
        /// <summary>
        /// The members from 2 onward form three groups of three: 2 to 4 name you, 5 to 7 name the
        /// party, 8 to 10 name the Pbx. In each group the third member names both directions.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"NetworkToYou", Value = 2)]
        NetworkToYou = 2,
        [ProtoBuf.ProtoEnum(Name = @"NetworkFromYou", Value = 3)]
        NetworkFromYou = 3,
        [ProtoBuf.ProtoEnum(Name = @"NetworkYouAndPbx", Value = 4)]
        NetworkYouAndPbx = 4,
        [ProtoBuf.ProtoEnum(Name = @"NetworkToParty", Value = 5)]
        NetworkToParty = 5,
        [ProtoBuf.ProtoEnum(Name = @"NetworkFromParty", Value = 6)]
        NetworkFromParty = 6,
        [ProtoBuf.ProtoEnum(Name = @"NetworkPartyAndPbx", Value = 7)]
        NetworkPartyAndPbx = 7,
        [ProtoBuf.ProtoEnum(Name = @"ToPBx", Value = 8)]
        ToPBx = 8,
        [ProtoBuf.ProtoEnum(Name = @"FromPbx", Value = 9)]
        FromPbx = 9,
        [ProtoBuf.ProtoEnum(Name = @"FromToPbx", Value = 10)]
        FromToPbx = 10
    }
}
