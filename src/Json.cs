/*
 * Every response and every saved state passes through Parse and Write here, so all parsed data
 * ends up in Dictionary and ArrayList form. The getters are meant to be chained, as in S(D(G(d,
 * "quiz")), "best"): each step takes the null produced by the step before and returns null, "", 0
 * or false instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace PriteTor
{
    // JSON 读写与宽松取值：对象为 Dictionary<string, object>，数组为 ArrayList，
    // 视图直接在原对象上修改 State；所有取值方法都接受 null 而不抛异常。
    public static class Json
    {
        static JavaScriptSerializer Serializer()
        {
            // MaxJsonLength is raised to int.MaxValue so that large content or state documents are
            // not rejected for their length.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
        }

        public static object Parse(string text)
        {
            // Null, empty or whitespace text, such as an empty error body, gives null instead of a
            // serializer exception.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return Normalize(Serializer().DeserializeObject(text));
        }

        // JavaScriptSerializer 把数组读成 object[]，这里换成 ArrayList，以便视图增删元素
        static object Normalize(object o)
        {
            var d = o as Dictionary<string, object>;
            if (d != null)
            {
                // The keys are copied first because assigning d[k] while enumerating d.Keys would
                // break the enumeration.
                foreach (string k in new List<string>(d.Keys)) d[k] = Normalize(d[k]);
                return d;
            }
            var arr = o as object[];
            if (arr != null)
            {
                var list = new ArrayList(arr.Length);
                foreach (object x in arr) list.Add(Normalize(x));
                return list;
            }
            return o;
        }

        public static string Write(object o) { return Serializer().Serialize(o); }

        public static IDictionary<string, object> D(object o) { return o as IDictionary<string, object>; }

        public static ArrayList A(object o) { return o as ArrayList; }

        public static object G(IDictionary<string, object> d, string key)
        {
            object v;
            if (d == null || key == null || !d.TryGetValue(key, out v)) return null;
            return v;
        }

        public static string S(IDictionary<string, object> d, string key)
        {
            object v = G(d, key);
            // InvariantCulture keeps a number such as 1.5 from being written with a comma under
            // some system locales.
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long I(IDictionary<string, object> d, string key)
        {
            object v = G(d, key);
            if (v == null) return 0;
            // A value that Convert cannot turn into a number, such as the string "abc", throws
            // inside the try and gives 0.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static bool B(IDictionary<string, object> d, string key)
        {
            object v = G(d, key);
            if (v is bool) return (bool)v;
            // Anything that is not a bool is compared as text, so the string "True" counts as
            // true, while null, "" or "1" give false.
            return string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
