// Stand-in for Unity's Localization package: locales and LocalizedString, looked up in JSON string tables under assets/Localization/<locale>/<Table>.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier
    {
        [SerializeField] string m_Code;
        public LocaleIdentifier(string code) { m_Code = code; }
        public string Code => m_Code ?? "";
        public System.Globalization.CultureInfo CultureInfo
        {
            get { try { return System.Globalization.CultureInfo.GetCultureInfo(Code); } catch (System.Globalization.CultureNotFoundException) { return null; } }
        }
        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        [SerializeField] LocaleIdentifier m_Identifier;
        [SerializeField] string m_LocaleName;

        // A Locale made only with a name ("English (en)" or "en") takes its code from that name.
        public LocaleIdentifier Identifier
        {
            get
            {
                if (!string.IsNullOrEmpty(m_Identifier.Code) || string.IsNullOrEmpty(name)) return m_Identifier;
                var m = Regex.Match(name, @"\(([^()]+)\)\s*$");
                return new LocaleIdentifier(m.Success ? m.Groups[1].Value : name);
            }
            set => m_Identifier = value;
        }

        public string LocaleName { get => string.IsNullOrEmpty(m_LocaleName) ? name : m_LocaleName; set => m_LocaleName = value; }

        public static Locale CreateLocale(string code)
        {
            var locale = ScriptableObject.CreateInstance<Locale>();
            locale.m_Identifier = new LocaleIdentifier(code);
            var culture = locale.m_Identifier.CultureInfo;
            locale.name = culture != null && !string.IsNullOrEmpty(culture.EnglishName) && culture.Name.Length > 0 ? $"{culture.EnglishName} ({code})" : code;
            return locale;
        }

        public override string ToString() => LocaleName;
    }

    [Serializable]
    public struct TableReference
    {
        [SerializeField] string m_TableCollectionName;
        public string TableCollectionName => m_TableCollectionName ?? "";
        public static implicit operator TableReference(string name) => new TableReference { m_TableCollectionName = name };
        public override string ToString() => TableCollectionName;
    }

    [Serializable]
    public struct TableEntryReference
    {
        [SerializeField] string m_Key;
        public string Key => m_Key ?? "";
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { m_Key = key };
        public override string ToString() => Key;
    }

    [Serializable]
    public class LocalizedString
    {
        [SerializeField] TableReference m_TableReference;
        [SerializeField] TableEntryReference m_TableEntryReference;

        public TableEntryReference TableEntryReference { get => m_TableEntryReference; set => m_TableEntryReference = value; }
        public IList<object> Arguments { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference.TableCollectionName) || string.IsNullOrEmpty(m_TableEntryReference.Key);

        public string GetLocalizedString() => GetLocalizedString(Arguments?.ToArray());

        public string GetLocalizedString(params object[] arguments)
            => LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference, arguments);

        public override string ToString() => $"{m_TableReference}/{m_TableEntryReference}";
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
        public Locale GetLocale(LocaleIdentifier id) => Locales.FirstOrDefault(l => l.Identifier.Code == id.Code);
    }

    public class LocalizedStringDatabase
    {
        readonly Dictionary<(string, string), Dictionary<string, string>> tables = new Dictionary<(string, string), Dictionary<string, string>>();

        internal void ClearCache() => tables.Clear();

        Dictionary<string, string> Table(string locale, string table)
        {
            if (tables.TryGetValue((locale, table), out var t)) return t;
            t = new Dictionary<string, string>();
            string dir = LocalizationSettings.AssetsFolder;
            string path = dir == null ? null : Path.Combine(dir, locale, table + ".json");
            if (path != null && File.Exists(path))
                t = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? t;
            return tables[(locale, table)] = t;
        }

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, params object[] arguments)
        {
            string table = tableReference.TableCollectionName, key = tableEntryReference.Key;
            string locale = LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
            if (!Table(locale, table).TryGetValue(key, out string text))
            {
                var first = LocalizationSettings.AvailableLocales.Locales.FirstOrDefault();
                if (first == null || !Table(first.Identifier.Code, table).TryGetValue(key, out text)) return key;
            }
            return arguments == null || arguments.Length == 0 ? text : Format(text, arguments);
        }

        static readonly Regex placeholder = new Regex(@"\{([A-Za-z_][\w.]*|\d+)(?::([^{}]*))?\}");

        internal static string Format(string text, object[] args)
        {
            return placeholder.Replace(text, m =>
            {
                string name = m.Groups[1].Value, fmt = m.Groups[2].Success ? m.Groups[2].Value : null;
                object value;
                if (char.IsDigit(name[0])) { int i = int.Parse(name); if (i >= args.Length) return m.Value; value = args[i]; }
                else if (!TryMember(args[0], name, out value)) return m.Value;
                return value is IFormattable f && fmt != null ? f.ToString(fmt, null) : value?.ToString() ?? "";
            });
        }

        static bool TryMember(object source, string path, out object value)
        {
            value = source;
            foreach (string part in path.Split('.'))
            {
                if (value is IDictionary dict) { if (!dict.Contains(part)) return false; value = dict[part]; continue; }
                if (value == null) return false;
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;
                var t = value.GetType();
                if (t.GetProperty(part, flags) is PropertyInfo p) value = p.GetValue(value);
                else if (t.GetField(part, flags) is FieldInfo f) value = f.GetValue(value);
                else return false;
            }
            return true;
        }
    }

    public static class LocalizationSettings
    {
        static LocalesProvider locales;
        static Locale selected;
        static string assetsFolder;

        public static event Action<Locale> SelectedLocaleChanged;
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        public static LocalesProvider AvailableLocales
        {
            get
            {
                if (locales != null) return locales;
                locales = new LocalesProvider();
                var codes = AssetsFolder != null ? Directory.GetDirectories(AssetsFolder).Select(Path.GetFileName).OrderBy(c => c, StringComparer.Ordinal).ToList() : new List<string>();
                if (codes.Remove("en") || codes.Count == 0) codes.Insert(0, "en");
                foreach (var code in codes) locales.Locales.Add(Locale.CreateLocale(code));
                return locales;
            }
        }

        public static Locale SelectedLocale
        {
            get => selected ??= StartupLocale();
            set
            {
                if (ReferenceEquals(selected, value)) return;
                selected = value;
                if (value != null) File.WriteAllText(SelectedLocalePref, value.Identifier.Code);
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        // The package's PlayerPrefLocaleSelector: the chosen locale is kept as the "selected-locale" preference
        // (here a file beside the save) and is the first pick at the next start; otherwise the first locale.
        static string SelectedLocalePref => Path.Combine(Application.persistentDataPath, "selected-locale");

        static Locale StartupLocale()
        {
            string code = File.Exists(SelectedLocalePref) ? File.ReadAllText(SelectedLocalePref).Trim() : "";
            return AvailableLocales.GetLocale(code) ?? AvailableLocales.Locales[0];
        }

        internal static string AssetsFolder => assetsFolder ??= FindAssetsFolder();

        static string FindAssetsFolder()
        {
            string env = Environment.GetEnvironmentVariable("GAME_ASSETS_PATH");
            if (!string.IsNullOrEmpty(env))
                foreach (var candidate in new[] { Path.Combine(env, "Localization"), Path.Combine(env, "assets", "Localization") })
                    if (Directory.Exists(candidate)) return candidate;
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "assets", "Localization");
                    if (Directory.Exists(candidate)) return candidate;
                }
            return null;
        }

        // Forgets the located folder, locales and loaded tables (a test that points GAME_ASSETS_PATH elsewhere calls it).
        public static void Reload()
        {
            assetsFolder = null; locales = null; selected = null;
            StringDatabase.ClearCache();
        }
    }
}
