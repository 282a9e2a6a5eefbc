/*
 * Wraps JavaScriptSerializer to turn JSON text into nested values and to read typed fields from
 * them. Parse yields Dictionary<string, object> for objects and object[] for arrays; Obj and Arr
 * cast to these and give null for any other shape. Str, Num and Bool return the caller's fallback
 * when the object is null, the key is absent or the value is null. Callers can therefore pass a
 * null Sub result straight on without checking it.
 */
using System;
using System.Collections.Generic;

namespace LanroLio
{
    /// <summary>Thin wrapper over .NET's own serializer so the manifest and server info parse reliably.</summary>
    static class Json
    {
        /// <summary>
        /// A fresh serializer is made for each call. Its length and depth limits are raised from
        /// the defaults so large documents are not rejected.
        /// </summary>
        static System.Web.Script.Serialization.JavaScriptSerializer Make()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue, RecursionLimit = 64
            };
        }

        public static object Parse(string text)
        {
            return Make().DeserializeObject(text);
        }

        public static string Stringify(object o)
        {
            return Make().Serialize(o);
        }

        public static Dictionary<string, object> Obj(object o)
        {
            return o as Dictionary<string, object>;
        }

        public static object[] Arr(object o)
        {
            return o as object[];
        }

        public static string Str(Dictionary<string, object> o, string key, string fallback)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v) || v == null)
            {
                return fallback;
            }
            return Convert.ToString(v);
        }

        public static long Num(Dictionary<string, object> o, string key, long fallback)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v) || v == null)
            {
                return fallback;
            }
            // Numbers may arrive as int, long or decimal, and numeric strings such as "12" also
            // convert. A fractional decimal is rounded. A non-numeric string or an overflowing
            // value gives the fallback instead of throwing.
            try
            {
                return Convert.ToInt64(v);
            }
            catch { return fallback; }
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool fallback)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v) || v == null)
            {
                return fallback;
            }
            // Accepts real booleans and the strings "true" and "false" in any case. Numbers map to
            // true when nonzero. Other strings, such as "yes", give the fallback.
            try
            {
                return Convert.ToBoolean(v);
            }
            catch { return fallback; }
        }

        public static Dictionary<string, object> Sub(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v))
            {
                return null;
            }
            // A value that is present but not an object returns null, the same as a missing key.
            return v as Dictionary<string, object>;
        }
    }
}
