/*
 * Gives protobuf message classes value equality by reflection, so the diff code can tell whether a
 * field really changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MyPhone.Notifications
{
    static class ProtoHelper
    {
        /// <summary>
        /// Only public properties marked ProtoMember take part, and Action and Id are skipped, so
        /// two messages with the same content but different identity compare equal. A second
        /// argument that is not a T returns false.
        /// </summary>
        internal static bool CheckEquals<T>(T fst, object scnd) where T:class
        {
            if (!(scnd is T))
                return false;

            PropertyInfo[] props = fst.GetType().GetProperties();
            foreach (var prop in props)
            {
                var attrs = prop.GetCustomAttributes(typeof(ProtoBuf.ProtoMemberAttribute), true).ToArray();
                if (attrs != null && attrs.Length > 0)
                {
                    var attr = attrs[0] as ProtoBuf.ProtoMemberAttribute;
                    if (attr.Name.Equals("Action") || attr.Name.Equals("Id"))
                        continue;

                    var val1 = prop.GetValue(fst, null);
                    var val2 = prop.GetValue(scnd, null);

                    // Enumerable values, strings included, are compared element by element in
                    // order, with null elements dropped by OfType. If only the first side is
                    // enumerable, the values fall through to Object.Equals.
                    var list1 = val1 as IEnumerable;

                    if (list1 != null)
                    {
                        var list2 = val2 as IEnumerable;

                        if (list2 != null)
                        {
                            if (list1.OfType<object>().SequenceEqual(list2.OfType<object>()))
                                continue;
                            else
                                return false;
                        }
                    }

                    if (!Object.Equals(val1, val2))
                        return false;
                }
            }

            return true;
        }
    }
}
