/*
 * How the live-chat window opens.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "AnimationStyle")]
    public enum XAnimationStyle
    {
        [EnumMember]
        NoAnimation,
        [EnumMember]
        AnimatedAll
    }
}
