using System;

namespace _BRIVOLIA.AuditLog;

/// <summary>
/// Use on class properties to enable audit logging
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class AuditAttribute : Attribute
{
}

/// <summary>
/// Use on class properties to disable audit logging for this property.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class AuditIgnoreAttribute : Attribute
{
}

/// <summary>
/// Use on array class properties to indicate the array items are unordered and order can be dismissed when comparing the new value to previous value,
/// for example [AuditOrderInsensitive] can be used for simple items collections (e.g. string[], int[], etc.).
/// See also AuditExactDiffOnArrayItems.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class AuditOrderInsensitiveAttribute : Attribute
{
}

/// <summary>
/// Use on array class properties of complex types - where there is a need to record rows (items) exact changes (ArrayItemChange).
/// This attribute can be used when there is a unique identifier of the item (i.e. the type contains a unique string or a unique number).
/// For example [AuditExactDiffOnArrayItems] can be used when the item is a class having a unique PkCode string property.
/// Items will be first compared using the 'unique' id to determine if an element is added, removed or just rearranged.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class AuditExactDiffOnArrayItemsAttribute : Attribute
{
}

/// <summary>
/// Use on the root class to treat comparisons of this class objects as Dictionary comparison (AuditDictionary)
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AuditKeyValueAttribute : Attribute
{
}
