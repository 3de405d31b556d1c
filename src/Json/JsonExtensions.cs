/*
 * Finds a property by name anywhere in a JObject tree, depth first: an object's own properties are
 * checked before the search descends into each object-valued property in order, and the first
 * match wins. GetPropertyString accepts only a non-blank string at that first match.
 * GetNestedObject accepts only an object value, and a same-named property of another type ends the
 * search in the object where it sits. Both return null when nothing suitable is found.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Linq;
using TextUtils;

namespace Json
{
    static class JsonExtensions
    {
        public static string GetPropertyString(this JObject jObject, string propertyName)
        {
            string result = null;
            try
            {
                JToken value = findPropertyRecursively(jObject, propertyName);

                string strValue = null;
                // Numbers, booleans, arrays and objects found under the name give null, not their
                // text, even when a deeper property of the same name holds a string.
                if (value != null && value.Type == JTokenType.String)
                    strValue = value.ToString();

                // Whitespace-only strings are treated as absent, so "  " gives null.
                if (!TextHelper.IsNullOrBlank(strValue))
                    result = strValue;
            }
            catch { }

            return result;
        }

        public static JObject GetNestedObject(this JObject jObject, string propertyName)
        {
            return findPropertyObjectRecursively(jObject, propertyName);
        }

        static JToken findPropertyRecursively(JObject jObject, string propertyName)
        {
            JToken value = null;

            // Names match exactly, case included; a property whose value is JSON null is still a
            // found token here, and the type check in GetPropertyString then rejects it.
            value = jObject.Properties().FirstOrDefault(x => x.Name == propertyName)?.Value;

            if (value == null)
            {
                foreach (var property in jObject.Properties())
                {
                    // Only object values are searched; arrays, even arrays of objects, are
                    // skipped.
                    if (property.Value is JObject)
                    {
                        value = findPropertyRecursively((JObject)property.Value, propertyName);
                        if (value != null)
                            break;
                    }
                }
            }

            return value;

        }

        static JObject findPropertyObjectRecursively(JObject jObject, string propertyName)
        {
            JToken value = null;

            value = jObject.Properties().FirstOrDefault(x => x.Name == propertyName)?.Value;

            if (value != null && value.Type == JTokenType.Object)
            {
                return (JObject)value;
            }
            else
            {
                // Recursion happens only when the name is absent here; if it is present with a
                // non-object value, this branch returns null without looking deeper, and the
                // caller goes on to the next sibling.
                if (value == null)
                {
                    foreach (var property in jObject.Properties())
                    {
                        if (property.Value is JObject)
                        {
                            value = findPropertyObjectRecursively((JObject)property.Value, propertyName);
                            if (value != null)
                                break;
                        }
                    }
                }
            }

            // The "as" cast turns a non-object token into null.
            return value as JObject;
        }
    }
}
