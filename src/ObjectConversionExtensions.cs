/*
 * Copies values between string-keyed dictionaries and object properties by reflection, matching
 * keys to property names. ObjectFromDictionary fills an existing object, ToObject builds a new
 * instance, and AsDictionary goes the other way.
 */
namespace syntax.ObjectFx
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public static class ObjectConversionExtensions
    {
        public static T ObjectFromDictionary<T>(IDictionary<string, Object> dict, object obj)
        {
            // A null dictionary or a null target returns default(T) without setting anything.
            if (dict == null || obj == null) return default;

            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                object value;
                // Keys with no matching property are ignored, and properties absent from the
                // dictionary keep their current values.
                if (dict.TryGetValue(prop.Name, out value))
                {
                    prop.SetValue(obj, value);
                }
            }

            return obj is T target ? target : (T)Convert.ChangeType(obj, typeof(T));
        }

        public static T ToObject<T>(this IDictionary<string, object> source)
            where T : class, new()
        {
            var objInstance = new T();
            Type type = objInstance.GetType();
            foreach (var item in source)
            {
                // Every key must name a public property of T, or GetProperty returns null and this
                // line throws; each value must be assignable to its property's type.
                type.GetProperty(item.Key).SetValue(objInstance, item.Value, null);
            }
            return objInstance;
        }

        public static IDictionary<string, object> AsDictionary(
            this object source,
            BindingFlags bindingAttr = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance)
        {
            // By default this reads only public instance properties declared directly on the
            // runtime type, so inherited properties are left out.
            return source.GetType().GetProperties(bindingAttr).ToDictionary
            (
                propInfo => propInfo.Name,
                propInfo => propInfo.GetValue(source, null)
            );
        }
    }
}
