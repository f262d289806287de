/*
 * Reads instance properties and fields of an object by name through reflection, including
 * non-public ones. The public methods check their arguments and delegate to GetPropertyValue or
 * GetFieldValue. Those look the member up starting at the object's runtime type and walking up its
 * base types. A null object yields null, a blank name throws ArgumentNullException, and an unknown
 * name yields null rather than an error. So null can mean a missing member, a null value or null
 * input.
 */
using System;
using System.Reflection;

namespace Belnonia.Agent.Tracing
{
    /// <summary>
    /// Helper class to access objects through reflection
    /// </summary>
    internal class ReflectionHelper
    {
        /// <summary>
        /// Allows you to dynamically access a property
        /// </summary>
        /// <param name="input"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static object GetPropertyValueAsObject(object input, string propertyName)
        {
            // The null-input check comes before the name check, so GetPropertyValueAsObject(null,
            // "") returns null rather than throwing.
            if (input == null)
            {
                return null;
            }

            if(string.IsNullOrWhiteSpace(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            return GetPropertyValue(input, propertyName);
        }

        /// <summary>
        /// Allows you to dynamically access a property as a string
        /// </summary>
        /// <param name="input"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static string GetPropertyValueAsString(object input, string propertyName)
        {
            if (input == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            // ToString runs only on a non-null value, so a missing property and a property holding
            // null both give null.
            return GetPropertyValue(input, propertyName)?.ToString();
        }

        /// <summary>
        /// Allows you to dynamically access a field
        /// </summary>
        /// <param name="input"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static object GetFieldValueAsObject(object input, string fieldName)
        {
            if (input == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                throw new ArgumentNullException("fieldName");
            }

            return GetFieldValue(input, fieldName);
        }

        /// <summary>
        /// Allows you to dynamically access a field as a string
        /// </summary>
        /// <param name="input"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static string GetFieldValueAsString(object input, string fieldName)
        {
            if (input == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                throw new ArgumentNullException("fieldName");
            }

            return GetFieldValue(input, fieldName)?.ToString();
        }

        private static object GetFieldValue(object obj, string fieldName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            // The lookup starts at obj.GetType(), so members of a derived type are found even when
            // the caller holds a base-type reference.
            var fieldInfo = GetFieldInfo(obj.GetType(), fieldName);
            if (fieldInfo == null)
            {
                return null;
            }
            return fieldInfo.GetValue(obj);
        }

        private static object GetPropertyValue(object obj, string propertyName)
        {
            if(obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            var propInfo = GetPropertyInfo(obj.GetType(), propertyName);
            if(propInfo == null)
            {
                return null;
            }
            return propInfo.GetValue(obj, null);
        }
        /// <summary>
        /// Writes a property found the same way. A missing property is ignored, while SetValue
        /// throws if the property has no setter or val has the wrong type.
        /// </summary>
        private static void SetPropertyValue(object obj, string propertyName, object val)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            var propInfo = GetPropertyInfo(obj.GetType(), propertyName);
            if (propInfo == null)
            {
                return;
            }
            propInfo.SetValue(obj, val, null);
        }
        /// <summary>
        /// GetField with NonPublic does not return private fields declared on base types, so the
        /// loop asks each type in turn. For class B : A with a private field _x in A, the pass on B
        /// finds nothing, type becomes A, and the next pass returns _x. The first match wins, so a
        /// derived member hides a base member of the same name. Static members are never found.
        /// </summary>
        private static FieldInfo GetFieldInfo(Type type, string propertyName)
        {
            FieldInfo fieldInfo = null;
            do
            {
                fieldInfo = type.GetTypeInfo().GetField(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                type = type.GetTypeInfo().BaseType;
            }
            while (fieldInfo == null && type != null);
            return fieldInfo;
        }
        /// <summary>
        /// Walks the type hierarchy in the same way as GetFieldInfo, but for properties.
        /// </summary>
        private static PropertyInfo GetPropertyInfo(Type type, string propertyName)
        {
            PropertyInfo fieldInfo = null;
            do
            {
                fieldInfo = type.GetTypeInfo().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                type = type.GetTypeInfo().BaseType;
            }
            while (fieldInfo == null && type != null);
            return fieldInfo;
        }
    }
}
