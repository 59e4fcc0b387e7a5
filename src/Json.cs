using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace Peldador.Pdf
{
    /// <summary>
    /// JSON okuma ve yazma. Nesneler Dictionary&lt;string, object&gt;, diziler object[] olarak okunur;
    /// null bir nesneden okunan her alan yok sayılır.
    /// </summary>
    internal static class Json
    {
        private static JavaScriptSerializer Serializer()
        {
            // Bir saveChunk iletisi 1,4 milyon base64 karakteri taşıyabilir; varsayılan sınır dar.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static object Parse(string text)
        {
            return Serializer().DeserializeObject(text);
        }

        /// <summary>Nesne olmayan bir JSON değeri null verir; bozuk metin hata fırlatır.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            return Parse(text) as Dictionary<string, object>;
        }

        public static string Serialize(object value)
        {
            return Serializer().Serialize(value);
        }

        public static object Get(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && key != null && obj.TryGetValue(key, out value) ? value : null;
        }

        public static string Str(Dictionary<string, object> obj, string key)
        {
            return Get(obj, key) as string;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> obj, string key)
        {
            return Get(obj, key) as Dictionary<string, object>;
        }

        public static long Long(Dictionary<string, object> obj, string key, long fallback)
        {
            var value = Get(obj, key);
            if (value == null || value is string || value is bool) return fallback;
            try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static bool Bool(Dictionary<string, object> obj, string key, bool fallback = false)
        {
            var value = Get(obj, key);
            return value is bool ? (bool)value : fallback;
        }

        /// <summary>Dizinin öğeleri; dizi olmayan bir değer boş liste verir.</summary>
        public static IEnumerable<object> Items(object value)
        {
            var list = value as IEnumerable;
            if (list == null || value is string || value is IDictionary) return new object[0];
            return list.Cast<object>();
        }

        /// <summary>Dizideki metinler; metin olmayan öğeler atlanır.</summary>
        public static List<string> StrList(Dictionary<string, object> obj, string key)
        {
            return Items(Get(obj, key)).OfType<string>().ToList();
        }

        public static string IsoUtc(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
