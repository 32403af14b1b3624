/*
 * Names the scenario outputs. SearchNumberScenarioProcessor parses each output's OutputType text
 * with Enum.TryParse against these member names and fills the matching CrmSearchResult field.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum OutputType
    {
        /// <summary>
        /// Bearer through Result have no case in SearchNumberScenarioProcessor, so that processor
        /// drops outputs of these types.
        /// </summary>
        [EnumMember(Value = "Bearer")]
        Bearer,
        [EnumMember(Value = "BearerExpiration")]
        BearerExpiration,
        [EnumMember(Value = "HeaderName")]
        HeaderName,
        [EnumMember(Value = "HeaderValue")]
        HeaderValue,
        [EnumMember(Value = "RefreshToken")]
        RefreshToken,
        [EnumMember(Value = "Result")]
        Result,
        [EnumMember(Value = "FirstName")]
        FirstName,
        [EnumMember(Value = "LastName")]
        LastName,
        [EnumMember(Value = "Email")]
        Email,
        [EnumMember(Value = "CompanyName")]
        CompanyName,
        [EnumMember(Value = "Title")]
        Title,
        [EnumMember(Value = "Department")]
        Department,
        [EnumMember(Value = "ContactUrl")]
        ContactUrl,
        [EnumMember(Value = "PhoneMobile")]
        PhoneMobile,
        [EnumMember(Value = "PhoneMobile2")]
        PhoneMobile2,
        [EnumMember(Value = "PhoneHome")]
        PhoneHome,
        [EnumMember(Value = "PhoneBusiness")]
        PhoneBusiness,
        [EnumMember(Value = "PhoneBusiness2")]
        PhoneBusiness2,
        [EnumMember(Value = "PhoneOther")]
        PhoneOther,
        [EnumMember(Value = "FaxBusiness")]
        FaxBusiness,
        [EnumMember(Value = "Pager")]
        Pager,
        [EnumMember(Value = "PhotoUrl")]
        PhotoUrl,
        /// <summary>
        /// EntityId and EntityType are merged into ContactRawData as "id|type" rather than stored
        /// as separate fields.
        /// </summary>
        [EnumMember(Value = "EntityId")]
        EntityId,
        [EnumMember(Value = "EntityType")]
        EntityType
    }
}
