/*
 * Stand-in for the Exchange web services client: property definitions and property sets, written as
 * the FieldURI / IndexedFieldURI elements of an EWS item shape.
 */
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

public abstract class PropertyDefinitionBase
{
    internal abstract XElement ToXml();
}

public sealed class PropertyDefinition : PropertyDefinitionBase
{
    internal PropertyDefinition(string uri)
    {
        Uri = uri;
        Name = uri.Substring(uri.IndexOf(':') + 1);
    }

    internal string Uri { get; }

    /// <summary>The element name of the value in an item.</summary>
    internal string Name { get; }

    internal override XElement ToXml() => new(Soap.T + "FieldURI", new XAttribute("FieldURI", Uri));
}

public sealed class IndexedPropertyDefinition : PropertyDefinitionBase
{
    internal IndexedPropertyDefinition(string uri, string index)
    {
        Uri = uri;
        Index = index;
    }

    internal string Uri { get; }

    internal string Index { get; }

    internal override XElement ToXml() =>
        new(Soap.T + "IndexedFieldURI", new XAttribute("FieldURI", Uri), new XAttribute("FieldIndex", Index));
}

public static class ItemSchema
{
    public static readonly PropertyDefinition Id = new("item:ItemId");
    public static readonly PropertyDefinition Subject = new("item:Subject");
    public static readonly PropertyDefinition WebClientEditFormQueryString = new("item:WebClientEditFormQueryString");
    public static readonly PropertyDefinition WebClientReadFormQueryString = new("item:WebClientReadFormQueryString");
}

public static class ContactSchema
{
    public static readonly PropertyDefinition GivenName = new("contacts:GivenName");
    public static readonly PropertyDefinition Surname = new("contacts:Surname");
    public static readonly PropertyDefinition CompanyName = new("contacts:CompanyName");
    public static readonly IndexedPropertyDefinition AssistantPhone = Phone(PhoneNumberKey.AssistantPhone);
    public static readonly IndexedPropertyDefinition BusinessPhone = Phone(PhoneNumberKey.BusinessPhone);
    public static readonly IndexedPropertyDefinition BusinessPhone2 = Phone(PhoneNumberKey.BusinessPhone2);
    public static readonly IndexedPropertyDefinition CarPhone = Phone(PhoneNumberKey.CarPhone);
    public static readonly IndexedPropertyDefinition CompanyMainPhone = Phone(PhoneNumberKey.CompanyMainPhone);
    public static readonly IndexedPropertyDefinition HomePhone = Phone(PhoneNumberKey.HomePhone);
    public static readonly IndexedPropertyDefinition HomePhone2 = Phone(PhoneNumberKey.HomePhone2);
    public static readonly IndexedPropertyDefinition MobilePhone = Phone(PhoneNumberKey.MobilePhone);
    public static readonly IndexedPropertyDefinition OtherTelephone = Phone(PhoneNumberKey.OtherTelephone);
    public static readonly IndexedPropertyDefinition Pager = Phone(PhoneNumberKey.Pager);
    public static readonly IndexedPropertyDefinition PrimaryPhone = Phone(PhoneNumberKey.PrimaryPhone);
    public static readonly IndexedPropertyDefinition BusinessFax = Phone(PhoneNumberKey.BusinessFax);
    public static readonly IndexedPropertyDefinition HomeFax = Phone(PhoneNumberKey.HomeFax);
    public static readonly IndexedPropertyDefinition EmailAddress1 = new("contacts:EmailAddress", nameof(EmailAddressKey.EmailAddress1));

    private static IndexedPropertyDefinition Phone(PhoneNumberKey key) => new("contacts:PhoneNumber", key.ToString());
}

public static class AppointmentSchema
{
    public static readonly PropertyDefinition Start = new("calendar:Start");
    public static readonly PropertyDefinition End = new("calendar:End");
    public static readonly PropertyDefinition LegacyFreeBusyStatus = new("calendar:LegacyFreeBusyStatus");
    public static readonly PropertyDefinition AppointmentType = new("calendar:CalendarItemType");
    public static readonly PropertyDefinition Recurrence = new("calendar:Recurrence");
    public static readonly PropertyDefinition DeletedOccurrences = new("calendar:DeletedOccurrences");
    public static readonly PropertyDefinition ModifiedOccurrences = new("calendar:ModifiedOccurrences");
}

public sealed class PropertySet
{
    private readonly List<PropertyDefinitionBase> additional;

    public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
    {
        BasePropertySet = basePropertySet;
        additional = additionalProperties.ToList();
    }

    /// <summary>
    /// With no base set given, this stub starts from FirstClassProperties, which is sent as
    /// AllProperties. The real PropertySet starts from IdOnly in this case, so more properties come
    /// back here than from the real class.
    /// </summary>
    public PropertySet(params PropertyDefinitionBase[] additionalProperties)
        : this(BasePropertySet.FirstClassProperties, additionalProperties)
    {
    }

    public BasePropertySet BasePropertySet { get; }

    internal IEnumerable<PropertyDefinition> Simple => additional.OfType<PropertyDefinition>();

    internal XElement ToXml(XName shape) =>
        new(shape,
            new XElement(Soap.T + "BaseShape", BasePropertySet == BasePropertySet.IdOnly ? "IdOnly" : "AllProperties"),
            additional.Count == 0 ? null : new XElement(Soap.T + "AdditionalProperties", additional.Select(p => p.ToXml())));
}
