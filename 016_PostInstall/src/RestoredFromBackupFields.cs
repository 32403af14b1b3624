/*
 * Records which properties of a settings object came from a backup, keyed by PropertyInfo. Marks
 * are added in bulk or one at a time and queried by property expression. Nothing ever removes a
 * mark.
 */
using System.Reflection;
using System.Linq.Expressions;

namespace PostInstall
{
    public class RestoredFromBackupFields<T>
    {
        private readonly HashSet<PropertyInfo> _properties = new();

        public void SetNotEmptyFieldsAsRestoredFromBackup(T obj)
        {
            // Only reference-typed properties are scanned, so int and bool values are never marked
            // here. Strings count when non-empty, and other objects count when non-null.
            foreach (var prop in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.PropertyType.GetTypeInfo().IsClass))
            {
                object value = prop.GetValue(obj);
                if (typeof(string) == prop.PropertyType)
                {
                    if (!string.IsNullOrEmpty((string)value))
                    {
                        _properties.Add(prop);
                    }
                }
                else if (value != null)
                {
                    _properties.Add(prop);
                }
            }
        }

        public void Add<PropType>(Expression<Func<T, PropType>> expr)
        {
            // The lambda must be a direct property access such as x => x.AdminEmail; any other
            // shape fails these casts with an exception.
            PropertyInfo prop = (PropertyInfo)((MemberExpression)expr.Body).Member;
            _properties.Add(prop);
        }

        public bool GetIsRestoredFromBackup<PropType>(Expression<Func<T, PropType>> expr)
        {
            PropertyInfo prop = (PropertyInfo)((MemberExpression)expr.Body).Member;
            return _properties.Contains(prop);
        }

    }
}
