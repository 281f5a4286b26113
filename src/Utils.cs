/*
 * Reports whether a dynamic value has a member: ExpandoObject is checked by its keys, other
 * objects by public property lookup.
 */
namespace syntax.ObjectFx
{
    using System.Collections.Generic;
    using System.Dynamic;

    public static class Utils
    {
        public static bool HasProperty(dynamic item, string propertyName)
        {
            if (item is ExpandoObject expando)
                return ((IDictionary<string, object>)expando).ContainsKey(propertyName);

            // A null item yields false.
            return item?.GetType()?.GetProperty(propertyName) != null;
        }
    }
}
