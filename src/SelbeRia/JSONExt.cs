/*
 * Adds null-tolerant readers and de-duplicating writers for Newtonsoft JObject and JArray. The Get
 * methods look up a property by name and fall back to a default (null, an empty list or array,
 * false or 0) when it is missing or has another shape, so callers need no existence checks. The
 * CanAdd and AddIfNotContains pairs treat two tokens as equal when their compact JSON text
 * matches. AddIfNotContains calls CanAdd before adding.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia
{
    public static class JSONExt
    {
        /// <summary>
        /// Returns null when the property is absent or holds an array or value instead of an
        /// object. The returned object is the live child, so edits to it change jo.
        /// </summary>
        public static JObject GetJObject(this JObject jo, string propName)
        {
            JObject jos = null;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                JObject tmp = jp.Value as JObject;
                if (tmp != null)
                {
                    jos = tmp;
                }
            }
            return jos;
        }

        /// <summary>
        /// Copies each token into a new array in enumeration order. An empty sequence yields an
        /// empty array.
        /// </summary>
        public static JArray ToJArray(this IEnumerable<JToken> list)
        {
            JArray ja = new JArray();
            foreach (JToken jt in list)
            {
                ja.Add(jt);
            }
            return ja;
        }

        /// <summary>
        /// Chosen over the IEnumerable overload when the static type is IQueryable. Enumerating it
        /// runs the query once.
        /// </summary>
        public static JArray ToJArray(this IQueryable<JToken> list)
        {
            JArray ja = new JArray();
            foreach (JToken jt in list)
            {
                ja.Add(jt);
            }
            return ja;
        }

        /// <summary>
        /// A missing or non-array property yields a fresh JArray that is not attached to jo, so
        /// adding to it leaves jo unchanged. An existing array is returned as the live child.
        /// </summary>
        public static JArray GetJArray(this JObject jo, string propName)
        {
            JArray ja = new JArray();

            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                JArray tmp = jp.Value as JArray;
                if (tmp != null)
                {
                    ja = tmp;
                }
            }
            return ja;
        }

        /// <summary>
        /// Each element becomes text through ToString, so nested objects appear in the list as JSON
        /// text. A non-array property gives an empty list.
        /// </summary>
        public static List<string> GetStringList(this JObject jo, string propName)
        {
            List<string> ls = new List<string>();
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                JArray tmp = jp.Value as JArray;
                if (tmp != null)
                {
                    foreach (JToken jt in tmp)
                    {
                        ls.Add(jt.ToString());
                    }
                }
            }
            return ls;
        }

        public static Boolean GetBoolean(this JObject jo, string propName)
        {
            Boolean result = false;

            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                // Parsing goes through the value's text, so JSON true, "true" and "True" all give
                // true. Anything unparsable, such as 1, leaves result false.
                Boolean.TryParse(jp.Value.ToString(), out result);
            }
			return result;
		}

		public static string GetString(this JObject jo, string propName)
		{
			string result = null;

			JProperty jp = jo.Property(propName);
			if (jp != null && jp.Value != null)
			{
                result = jp.Value.ToString();
            }
			return result;
		}
		
		public static int GetInt(this JObject jo, string propName)
		{
			int result = 0;

			JProperty jp = jo.Property(propName);
			if (jp != null && jp.Value != null)
			{
                // A value with a fraction, such as 3.5, or one beyond int range fails to parse and
                // returns 0, which cannot be told apart from a real 0.
                int.TryParse(jp.Value.ToString(), out result);
            }
			return result;
		}
          
        public static string GetString(this JToken j)
        {
            string result = null;
            // Yields null for a null token or one whose string conversion is null.
            if (j != null && j.Value<string>() != null)
            {
                result = j.Value<string>();
            }
            return result;
        }

        /**
        * Checks whether this item does not already exist in the array.
        */
        public static Boolean CanAdd(this JArray ja, JObject jo)
        {
            // Compares compact serializations, so property order matters: {"a":1,"b":2} and
            // {"b":2,"a":1} count as different. Each check scans the whole array.
            return !ja.Any(x => x.ToString(Newtonsoft.Json.Formatting.None) == jo.ToString(Newtonsoft.Json.Formatting.None));
        }

        /**
        * Only adds this item if it this string does not already exist in the array.
        */
        public static void AddIfNotContains(this JArray ja, JObject jo)
        {
            if (ja.CanAdd(jo))
            {
                ja.Add(jo);
            }
        }

        /**
       * Checks whether this item does not already exist in the array.
       */
        public static Boolean CanAdd(this JArray ja, JToken jt)
        {
            // Uses the same text comparison as the JObject overload. That overload wins when the
            // argument's static type is JObject.
            return !ja.Any(x => x.ToString(Newtonsoft.Json.Formatting.None) == jt.ToString(Newtonsoft.Json.Formatting.None));
        }

        /**
        * Only adds this item if it this string does not already exist in the array.
        */
        public static void AddIfNotContains(this JArray ja, JToken jt)
        {
            if (ja.CanAdd(jt))
            {
                ja.Add(jt);
            }
        }

    }
}
