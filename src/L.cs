/*
 * Holds process-wide UI language state. Init loads the English table and native names, then Apply
 * chooses the current table and a formatting Culture; SetLanguage repeats Apply and raises
 * Changed. T, F and P read the current table, falling back to English and then to the key. TIn
 * reads another language through a separate cache without touching the applied state. Before Init,
 * T returns keys and Culture is invariant.
 */
using System.Globalization;
using System.Text.Json;

// 主界面 UI 本地化：从嵌入资源 i18n/*.json 载入字符串（L.T/L.F/L.P/L.IsRtl）。
namespace Tempo
{
    public static class L
    {
        // ---- 全 43 语言（项目自建，区域码） ----
        public static readonly string[] Languages = new[]
        {
            "en","fr","es","ar","zh-cn","de","ru","vi","pt","ja","it","tr","ko","pl","ht",
            "hy","uk","zh-tw","id","he","fa","nl","hu","cs","ro","th","sk","fil","am","bg",
            "el","sl","sv","sr","fi","mk","ms","pa","no","gd","kn","km","om"
        };

        // RTL：只看当前语言码（阿拉伯/希伯来/波斯）。
        public static bool IsRtl
        {
            // This depends only on Code, not on Culture, so a right-to-left system culture alone
            // does not make the UI right-to-left.
            get
            {
                var c = Code;
                if (c == "ar" || c == "he" || c == "fa") return true;
                return false;
            }
        }

        /// <summary>
        /// Only SetLanguage raises this, after the new table and Culture are in place; Init does
        /// not raise it.
        /// </summary>
        public static event Action? Changed;

        /// <summary>首次进入。empty→系统语言。</summary>
        public static void Init(string overrideCode)
        {
            // English is loaded first and kept separately because every other lookup falls back to
            // it; if the en resource is missing or broken, this table stays empty and lookups
            // return keys.
            _en = Load("en") ?? new();
            _names = LoadNames();
            Apply(Resolve(overrideCode));
        }

        /// <summary>Settings 切换语言：立即生效 + 通知监听方刷新。</summary>
        public static void SetLanguage(string overrideCode)
        {
            Apply(Resolve(overrideCode));
            Changed?.Invoke();
        }

        private static void Apply(string code)
        {
            Code = code;
            // A missing or unparsable table falls back to English, while Code still keeps the
            // requested code.
            _cur = code == "en" ? _en : Load(code) ?? _en;
            try
            {
                string culture;
                // A code with no entry in Cultures formats as en-US.
                Culture = CultureInfo.GetCultureInfo(Cultures.TryGetValue(code, out culture) ? culture : "en-US");
                var shell = CultureInfo.CurrentCulture;
                // 同语言、同书写方向时沿用系统 culture 的格式；中文、塞尔维亚语、旁遮普语固定用声明的 culture。
                if (!string.IsNullOrEmpty(shell.Name)
                    && !code.StartsWith("zh")
                    && code != "sr" && code != "pa"
                    && Culture.TextInfo.IsRightToLeft == shell.TextInfo.IsRightToLeft
                    && string.Equals(shell.TwoLetterISOLanguageName, Culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                {
                    Culture = shell;
                }
            }
            catch
            {
                // If the culture can't be created, formatting follows the thread's current
                // culture.
                Culture = CultureInfo.CurrentCulture;
            }
        }

        /// <summary>override（语言码）优先；否则 CurrentUICulture 映射，查不到 en。</summary>
        public static string Resolve(string overrideCode)
        {
            // The override must match a listed code exactly, including case, so zh-CN falls
            // through to the system UI culture.
            if (!string.IsNullOrWhiteSpace(overrideCode) && Languages.Contains(overrideCode)) return overrideCode;
            return FromCulture(CultureInfo.CurrentUICulture);
        }

        /// <summary>.NET culture → 语言码（语言 ISO 前两位 + 规范化），不在列表中则 en。</summary>
        public static string FromCulture(CultureInfo ci)
        {
            // 中文必须看脚本/地区（简→zh-cn，繁→zh-tw），不能直接取 two-letter iso=zh。
            var name = (ci.Name ?? "").ToLowerInvariant();       // 如 zh-Hant-TW / zh-Hans-CN
            // For example, zh-Hant-HK and zh-MO give zh-tw, while zh-Hans-CN and zh-SG give zh-cn.
            if (name.StartsWith("zh"))
            {
                return (name.Contains("hant") || name.EndsWith("-tw") || name.EndsWith("-hk") || name.EndsWith("-mo")) ? "zh-tw" : "zh-cn";
            }
            var iso = (ci.TwoLetterISOLanguageName ?? "en").ToLowerInvariant();
            // Codes the list spells differently are mapped here: nb and nn become no, the older iw
            // becomes he, and tl becomes fil.
            switch (iso)
            {
                case "nb": case "nn": iso = "no"; break;
                case "iw": iso = "he"; break;
                case "tl": iso = "fil"; break;
            }
            // Any other unlisted language, such as sw-KE, gives en.
            return Languages.Contains(iso) ? iso : "en";
        }

        private static Dictionary<string, JsonElement> Load(string code)
        {
            try
            {
                // Resources must be embedded under the logical name i18n.{code}.json; a null
                // stream means the language has no table.
                using var s = typeof(L).Assembly.GetManifestResourceStream($"i18n.{code}.json");
                // Null tells callers to use English instead, and parse errors return null through
                // the catch.
                if (s == null) return null!;
                using var doc = JsonDocument.Parse(s);
                var d = new Dictionary<string, JsonElement>();
                // Clone detaches each value from the JsonDocument, which is disposed on return;
                // without it the stored elements would be unusable. With duplicate keys, the last
                // value wins.
                foreach (var p in doc.RootElement.EnumerateObject()) d[p.Name] = p.Value.Clone();
                return d;
            }
            catch { return null!; }
        }

        /// <summary>_names.json 本地名（key = 语言码）。</summary>
        private static Dictionary<string, string> LoadNames()
        {
            var d = new Dictionary<string, string>();
            try
            {
                using var s = typeof(L).Assembly.GetManifestResourceStream("i18n._names.json");
                if (s == null) return d;
                using var doc = JsonDocument.Parse(s);
                // A null value maps the code to itself; a non-string value throws, and the catch
                // keeps only the names read before it.
                foreach (var p in doc.RootElement.EnumerateObject()) d[p.Name] = p.Value.GetString() ?? p.Name;
            }
            catch { }
            return d;
        }

        /// <summary>语言码 → 本地名（zh-cn「简体中文」、zh-tw「繁體中文」等）。</summary>
        public static string NativeName(string code)
        {
            string v;
            // Unknown codes, or every code when _names.json is absent, show as the raw code.
            return _names.TryGetValue(code, out v) ? v : code;
        }

        /// <summary>取字符串：当前语言没有则回退英文，再不行回 key。</summary>
        public static string T(string key)
        {
            JsonElement el;
            // An empty or non-string entry in the current table, such as a plural object, is
            // skipped so that English can fill in.
            if (_cur.TryGetValue(key, out el) && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if (!string.IsNullOrEmpty(s)) return s!;
            }
            // The English value is returned even when empty; only a missing or non-string English
            // entry gives the key.
            if (_en.TryGetValue(key, out el) && el.ValueKind == JsonValueKind.String)
                return el.GetString() ?? key;
            return key;
        }

        /// <summary>按指定语言码取字符串（不改已应用语言），回退链同 T：该语言无则英文再无则 key。</summary>
        public static string TIn(string code, string key)
        {
            if (code == Code) return T(key);
            // 只载入这次查的语言，不动 _cur/Culture。
            Dictionary<string, JsonElement> d;
            if (code == "en") d = _en;
            else if (!_other.TryGetValue(code, out d!)) d = _other[code] = Load(code) ?? _en;
            JsonElement el;
            if (d.TryGetValue(key, out el) && el.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(el.GetString()))
                return el.GetString()!;
            return _en.TryGetValue(key, out el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? key : key;
        }

        /// <summary>string.Format 取 L.T(key)（按当前 Culture）；模板参数不匹配 → 原模板。</summary>
        public static string F(string key, params object[] args)
        {
            var t = T(key);
            // Arguments use L.Culture, so F(key, 1.5) puts 1,5 into a fr-FR template.
            try { return string.Format(Culture, t, args); }
            catch { return t; }
        }

        /// <summary>带数量的字符串：按复数类目取模板（当前语言→英文→key），{0} 为按 Culture 格式化的数量。</summary>
        public static string P(string key, long n)
        {
            // Each table is checked with its own code, so the English fallback uses English plural
            // categories even when the current language differs.
            var fmt = PickPlural(_cur, key, Code, n) ?? PickPlural(_en, key, "en", n) ?? key;
            // The count is passed already formatted as a string, so a numeric format in the
            // template doesn't apply; 1234 becomes 1,234 under en-US and 1.234 under de-DE.
            try { return string.Format(Culture, fmt, n.ToString("N0", Culture)); }
            catch { return fmt; }
        }

        private static string PickPlural(Dictionary<string, JsonElement> d, string key, string code, long n)
        {
            JsonElement el;
            if (!d.TryGetValue(key, out el)) return null!;
            // A plain string is used for every count.
            if (el.ValueKind == JsonValueKind.String) return el.GetString()!;          // 纯字符串模板
            if (el.ValueKind != JsonValueKind.Object) return null!;
            // The category returned here is used as the property name to look up in the JSON
            // object.
            var cat = Plural.Category(code, n);
            JsonElement v;
            if (el.TryGetProperty(cat, out v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString()))
                return v.GetString()!;
            // 该语言没这个类目 → 用 other 模板。
            if (el.TryGetProperty("other", out v) && v.ValueKind == JsonValueKind.String) return v.GetString()!;
            // Null lets P move on to the English table and then to the key.
            return null!;
        }

        /// <summary>
        /// sr maps to Latin-script Serbian and no to Bokmål. For zh, sr and pa, Apply always keeps
        /// these entries instead of switching to the system culture.
        /// </summary>
        private static readonly Dictionary<string, string> Cultures = new()
        {
            ["en"]="en-US", ["fr"]="fr-FR", ["es"]="es-ES", ["ar"]="ar-SA", ["zh-cn"]="zh-CN", ["de"]="de-DE",
            ["ru"]="ru-RU", ["vi"]="vi-VN", ["pt"]="pt-BR", ["ja"]="ja-JP", ["it"]="it-IT", ["tr"]="tr-TR",
            ["ko"]="ko-KR", ["pl"]="pl-PL", ["ht"]="fr-HT", ["hy"]="hy-AM", ["uk"]="uk-UA", ["zh-tw"]="zh-TW",
            ["id"]="id-ID", ["he"]="he-IL", ["fa"]="fa-IR", ["nl"]="nl-NL", ["hu"]="hu-HU", ["cs"]="cs-CZ",
            ["ro"]="ro-RO", ["th"]="th-TH", ["sk"]="sk-SK", ["fil"]="fil-PH", ["am"]="am-ET", ["bg"]="bg-BG",
            ["el"]="el-GR", ["sl"]="sl-SI", ["sv"]="sv-SE", ["sr"]="sr-Latn-RS", ["fi"]="fi-FI", ["mk"]="mk-MK",
            ["ms"]="ms-MY", ["pa"]="pa-IN", ["no"]="nb-NO", ["gd"]="gd-GB", ["kn"]="kn-IN", ["km"]="km-KH",
            ["om"]="om-ET"
        };

        /// <summary>
        /// _en and _cur start empty, so lookups before Init return keys; after Apply, _cur may be
        /// the same instance as _en.
        /// </summary>
        private static Dictionary<string, JsonElement> _en = new();
        private static Dictionary<string, JsonElement> _cur = new();
        private static Dictionary<string, string> _names = new();
        /// <summary>
        /// After Resolve this always holds a listed code, even when that language's table failed to
        /// load.
        /// </summary>
        public static string Code { get; private set; } = "en";
        /// <summary>
        /// This stays invariant until Init; afterwards F and P use it as the mapped or system
        /// culture.
        /// </summary>
        public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

        // TIn 查的非当前语言缓存（只读取、不赋值给 _cur）。
        private static readonly Dictionary<string, Dictionary<string, JsonElement>> _other = new();
    }
}
