/*
 * Holds the application's user settings as one bindable object: playback and subtitle switches,
 * keyboard options, download folder and count, interface and subtitle languages, an audio download
 * language priority list, browser zoom, a network server choice and the player engine. Most
 * setters store the value and then raise the custom SettingsChanged event, but only some also
 * raise Prism's PropertyChanged through SetProperty or RaisePropertyChanged, so code that must see
 * every change should listen to SettingsChanged. Several values take a default lazily on first
 * read instead of in a constructor: the download folder, both language codes, the audio priority
 * list, the zoom and the server. Languages are stored as codes checked against the Country table
 * through an alias map, and the index properties translate between those codes and table positions
 * for index-based bindings.
 */
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Newtonsoft.Json;
using System.Globalization;
namespace DalroTia.Resources.Models
{
    /// <summary>
    /// BindableBase supplies SetProperty, which assigns and raises PropertyChanged only when the
    /// value differs, and RaisePropertyChanged, which is used here to notify derived properties
    /// such as the index views and IsFlyleaf.
    /// </summary>
    public class SettingModel : BindableBase
    {
        /// <summary>
        /// Because the parameter carries CallerMemberName, each argument-less
        /// SettingsChanged?.Invoke() inside a setter passes the name of that property, so a handler
        /// can tell which setting changed without any extra code at the call sites.
        /// </summary>
        public delegate void SettingsChangedHandler([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "");
        /// <summary>
        /// Raised after a setting is stored; unlike PropertyChanged it also fires for the plain
        /// bool settings, and most of those setters raise it even when the new value equals the old
        /// one.
        /// </summary>
        public event SettingsChangedHandler SettingsChanged;

        private bool _isOptimum = false;
        /// <summary>
        /// Plain setting pattern shared by the bool settings below: the setter assigns with no
        /// comparison and raises only SettingsChanged, not PropertyChanged, so bound controls are
        /// not told of changes made from code.
        /// </summary>
        public bool IsOptimum
        {
            get => _isOptimum;
            set
            {
                _isOptimum = value;
                SettingsChanged?.Invoke();
            }
        }

        private bool _isAutoPlay = false;
        public bool IsAutoPlay
        {
            get => _isAutoPlay;
            set
            {
                _isAutoPlay = value;

                SettingsChanged?.Invoke();
            }
        }
        private bool isAutoSubtitle = false;
        public bool IsAutoSubtitle
        {
            get => isAutoSubtitle;
            set
            {
                isAutoSubtitle = value;

                SettingsChanged?.Invoke();
            }
        }
        private bool _isRememberQualitySelection = false;
        public bool IsRememberQualitySelection
        {
            get => _isRememberQualitySelection;
            set
            {
                _isRememberQualitySelection = value;
                SettingsChanged?.Invoke();
            }
        }
        /// <summary>
        /// No initializer, so this starts at false like the other switches.
        /// </summary>
        private bool _isRememberORG;
        public bool IsRememberORG
        {
            get => _isRememberORG;
            set
            {
                _isRememberORG = value;
                SettingsChanged?.Invoke();
            }
        }
        private bool _isPrivate = false;
        public bool IsPrivate
        {
            get => _isPrivate;
            set
            {
                _isPrivate = value;
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Starts as true, the only switch in this model that is enabled by default.
        /// </summary>
        private bool isEnableKeys = true;
        public bool IsEnableKeys
        {
            get => isEnableKeys;
            set
            {
                isEnableKeys = value;
                SettingsChanged?.Invoke();
            }
        }
        private bool isGlobalKeyboard = false;
        public bool IsGlobalKeyboard
        {
            get => isGlobalKeyboard;
            set
            {
                isGlobalKeyboard = value;
                SettingsChanged?.Invoke();
            }
        }
        private List<ShortcutKeyModel> _shortcutKeys;
        /// <summary>
        /// Not created lazily, so this stays null until something assigns a list.
        /// </summary>
        public List<ShortcutKeyModel> ShortcutKeys
        {
            get { return _shortcutKeys; }
            // SetProperty raises PropertyChanged only for a different list reference, but
            // SettingsChanged fires on every assignment; adding or editing items in the existing
            // list raises neither event.
            set { SetProperty(ref _shortcutKeys, value); SettingsChanged?.Invoke(); }
        }
        string _downloadPath;
        public string DownloadPath
        {
            get
            {
                // Null, empty or whitespace all count as unset, so assigning "" later makes the
                // next read rebuild the default.
                if (string.IsNullOrWhiteSpace(_downloadPath))
                {
                    var moviesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                    // The default is the user's Videos folder joined with the running process
                    // name, for a process called Player giving "<Videos>\Player"; it is written
                    // back into the field, so later reads and serialization return that derived
                    // path, and no event is raised for it.
                    _downloadPath = Path.Combine(moviesPath, Process.GetCurrentProcess().ProcessName);
                }
                return _downloadPath;
            }
            set {
                // Stores the raw value without trimming or validation; any whitespace-only value
                // is replaced only when the getter next runs.
                SetProperty(ref _downloadPath, value);
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Holds a 0-based slot, 0 to 2; null means never set, which the getter reports as a count
        /// of 1.
        /// </summary>
        private int? _downloadCount;
        public int DownloadCount
        {
            get
            {
                if (_downloadCount.HasValue)
                {
                    // Clamps the stored slot to 0..2 before adding 1, so the reported count is
                    // always 1, 2 or 3 even if the field held something else.
                    int count = _downloadCount.Value;
                    if (count < 0) count = 0;
                    if (count > 2) count = 2;
                    return count + 1;
                }
                return 1;
            }
            set
            {
                // Values 1..3 are counts, as the getter reports them and the saved settings hold
                // them, and are stored as the 0-based slot. Only 0 reaches the next branch.
                if(value >= 1 && value <= 3)
                {
                    // For example, setting 3 stores slot 2, and the getter then returns 2 + 1 = 3,
                    // so a count survives a set-then-get round trip.
                    _downloadCount = value - 1;
                }
                else if(value >= 0 && value <= 2)
                {
                    _downloadCount = value;
                }
                else
                {
                    // Any other value, such as 7 or -1, collapses to slot 0, which reads back as a
                    // count of 1.
                    _downloadCount = 0;
                }
                // Raised on every assignment, including when the stored slot does not change.
                SettingsChanged?.Invoke();
            }
        }

        // The selected languages are stored by their ISO language code rather
        // than as a positional index into Country, so reordering the list does
        // not change the saved selection.
        public const string DefaultCountryCode = "en";
        /// <summary>
        /// Also the result when system language detection finds no match or throws.
        /// </summary>
        public const string DefaultSubtitleCountryCode = "en";
        /// <summary>
        /// Null until first read or set; the CountryCode getter then stores the default.
        /// </summary>
        private string _countryCode;
        /// <summary>
        /// Null until first read or set; the getter fills it from the system language, not from
        /// DefaultSubtitleCountryCode.
        /// </summary>
        private string _subtitleCountryCode;

        /// <summary>ISO code of the selected interface (UI) language.</summary>
        public string CountryCode
        {
            // The lazy default is stored without raising any event.
            get => _countryCode ?? (_countryCode = DefaultCountryCode);
            set
            {
                // Canonicalize before the equality test. An unknown code keeps
                // the current selection.
                string canon = ResolveCountryCode(value) ?? _countryCode ?? DefaultCountryCode;
                // Ordinal comparison is enough here because canon always has the spelling from
                // Country; for example, assigning "FR" while "fr" is stored resolves to "fr" and
                // returns without events.
                if (string.Equals(_countryCode, canon, StringComparison.Ordinal)) return;
                _countryCode = canon;
                // Notifies the index view bound to the list control; no PropertyChanged is raised
                // under the name CountryCode itself.
                RaisePropertyChanged(nameof(CountryIndex));
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// ISO code of the selected subtitle language. Defaults to the operating
        /// system language until a value has been set.
        /// </summary>
        public string SubtitleCountryCode
        {
            // The first read runs detection once and caches the result, so later system language
            // changes do not affect it.
            get => _subtitleCountryCode ?? (_subtitleCountryCode = DetectSystemSubtitleCountryCode());
            set
            {
                // Canonicalize before the equality test — see CountryCode above.
                string canon = ResolveCountryCode(value) ?? _subtitleCountryCode ?? DefaultSubtitleCountryCode;
                if (string.Equals(_subtitleCountryCode, canon, StringComparison.Ordinal)) return;
                _subtitleCountryCode = canon;
                // As with CountryCode, only the index view gets PropertyChanged.
                RaisePropertyChanged(nameof(CountryIndexSubtitle));
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Maps the operating system's language to a Country ISO code, walking
        /// the .NET culture chain (e.g. "fr-FR" -> "fr"); returns "en" if nothing
        /// matches. A Brazilian Portuguese system gives "pb" and an Indonesian
        /// one gives "in".
        /// </summary>
        public string DetectSystemSubtitleCountryCode()
        {
            try
            {
                // InstalledUICulture reflects the language the operating system was installed
                // with; the invariant culture carries no language, so in that case the current UI
                // culture is used instead.
                var culture = CultureInfo.InstalledUICulture;
                if (culture == null || culture.Equals(CultureInfo.InvariantCulture))
                    culture = CultureInfo.CurrentUICulture;
                // Walks from the specific culture to its neutral parent; the invariant culture is
                // the root of every chain, so the test stops the loop there. For "fr-CA", "fr-CA"
                // itself matches nothing, then its parent "fr" is found in Country.
                for (var c = culture; c != null && !c.Equals(CultureInfo.InvariantCulture); c = c.Parent)
                {
                    // The full culture name is tried first so aliases for regional names apply,
                    // for example "zh-HK" maps to "zh-TW" before the neutral "zh" could give
                    // "zh-CN".
                    var resolved = ResolveCountryCode(c.Name); // "fr-FR" / "pb" / "in" 
                    if (resolved != null) return resolved;
                    // Catches cases where the name fails but the two-letter code matches, for
                    // example "id-ID" fails whole, while "id" maps to "in" through the alias
                    // table.
                    var twoLetter = ResolveCountryCode(c.TwoLetterISOLanguageName); // "fr" / "pt" / "id"
                    if (twoLetter != null) return twoLetter;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning and detection falls through to the default
                // instead of failing the getter.
                DalroTia.Resources.Helper.AppLogger.Warning($"[SettingModel] DetectSystemSubtitleCountryCode failed: {ex.Message}", "SettingModel");
            }
            return DefaultSubtitleCountryCode;
        }

        // ---- Index accessors ----------------------------------------------
        // CountryIndex / CountryIndexSubtitle are index views over the codes.
        // The getter returns the current index of the stored code; the setter
        // stores the code of the list item at that index.
        [JsonIgnore]
        public int CountryIndex
        {
            // Reading the code property here also triggers its lazy default, so the index is valid
            // even before anything is stored.
            get => CountryIndexOf(CountryCode, DefaultCountryCode);
            // An out-of-range index yields null, so the current code is assigned back; the setter
            // then sees an equal code and returns without raising events, leaving the selection
            // unchanged.
            set => CountryCode = CountryCodeAt(value) ?? CountryCode;
        }
        [JsonIgnore]
        public int CountryIndexSubtitle
        {
            // Reading the subtitle code may run system language detection on first use.
            get => CountryIndexOf(SubtitleCountryCode, DefaultSubtitleCountryCode);
            // Same as CountryIndex: an index such as -1 or one past the end leaves the subtitle
            // selection as it is.
            set => SubtitleCountryCode = CountryCodeAt(value) ?? SubtitleCountryCode;
        }

        /// <summary>Index of the code (case-insensitive), falling back to the
        /// index of the default code, then to 0.</summary>
        private int CountryIndexOf(string code, string fallbackCode)
        {
            // Each call scans the whole Country list, with no cache of code-to-index positions.
            var c = Country;
            // Case-insensitive so a stored code differing only in case still finds its item.
            int i = c.FindIndex(x => string.Equals(x.Value, code, StringComparison.OrdinalIgnoreCase));
            // A code missing from the list falls back to the default's position, for example the
            // index of "en".
            if (i < 0) i = c.FindIndex(x => string.Equals(x.Value, fallbackCode, StringComparison.OrdinalIgnoreCase));
            // Returns 0 only if neither code is in the list, which keeps the result a valid index
            // for a non-empty list.
            return i >= 0 ? i : 0;
        }

        /// <summary>Index → code in the Country list. Null for an out-of-range
        /// index.</summary>
        private string CountryCodeAt(int index)
        {
            var c = Country;
            // Returns the code exactly as spelled in Country, so it is already canonical when
            // passed to the code setters.
            return (index >= 0 && index < c.Count) ? c[index].Value : null;
        }

        /// <summary>Validates / canonicalizes an incoming code against Country,
        /// mapping common alternative spellings first (e.g. "id" -> "in",
        /// "iw" -> "he", "pt-BR" -> "pb"). Returns null when the code is
        /// unknown so the caller keeps its current selection.</summary>
        private string ResolveCountryCode(string code)
        {
            // Null, empty and whitespace input all count as unknown, so the callers keep the
            // current selection.
            if (string.IsNullOrWhiteSpace(code)) return null;
            // Trimming happens before the alias lookup, so " pt-BR " still maps to "pb".
            var c = code.Trim();
            // The alias dictionary ignores case; for example "ZH-hans" becomes "zh-CN". Alias
            // targets must be codes present in Country or the lookup below fails.
            if (CountryCodeAliases.TryGetValue(c, out var alias)) c = alias;
            var idx = Country.FindIndex(x => string.Equals(x.Value, c, StringComparison.OrdinalIgnoreCase));
            // Returns Country's own spelling rather than the input, so "En" becomes "en" and the
            // setters' ordinal comparison works.
            return idx >= 0 ? Country[idx].Value : null;
        }

        /// <summary>ISO code of item <paramref name="index"/> of the legacy
        /// language order. Null for an out-of-range index.</summary>
        public static string LegacyCountryCodeAt(int index)
            => (index >= 0 && index < LegacyCountryCodes.Length) ? LegacyCountryCodes[index] : null;

        /// <summary>
        /// Null means no subtitle language has been picked yet.
        /// </summary>
        private KeyValuePair<string, string>? _lastSelectedOpenSubtitlesLanguage;
        public KeyValuePair<string, string>? LastSelectedOpenSubtitlesLanguage
        {
            get => _lastSelectedOpenSubtitlesLanguage;
            set
            {
                // Stores without comparison and raises only SettingsChanged.
                _lastSelectedOpenSubtitlesLanguage = value;
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Audio language download priority list
        /// Stored format: ObservableCollection<KeyValuePair<string,string>> (long name + short code)
        /// </summary>
        private ObservableCollection<KeyValuePair<string, string>> _audioDownloadLanguagePriority;
        
        /// <summary>
        /// Audio download language priority list
        /// Order determines priority (first is highest)
        /// </summary>
        public ObservableCollection<KeyValuePair<string, string>> AudioDownloadLanguagePriority
        {
            get
            {
                // A null list, either never set or assigned null, is rebuilt from defaults on the
                // next read; the built list raises no PropertyChanged or SettingsChanged.
                if (_audioDownloadLanguagePriority == null)
                {
                    // First time: Initialize with default values
                    // Default: {current language} > English > Other common languages
                    DalroTia.Resources.Helper.AppLogger.Info("[AudioDownloadLanguagePriority] Getter: _audioDownloadLanguagePriority is null, initializing default values", "SettingModel");
                    _audioDownloadLanguagePriority = new ObservableCollection<KeyValuePair<string, string>>();
                    var allCountries = Country;
                    if (allCountries != null && allCountries.Count > 0)
                    {
                        var addedCodes = new HashSet<string>();
                        
                        // 1. Add current language if it is not English
                        int currentCountryIndex = CountryIndex;
                        if (currentCountryIndex >= 0 && currentCountryIndex < allCountries.Count)
                        {
                            var currentCountry = allCountries[currentCountryIndex];
                            if (currentCountry.Value != "en" && !addedCodes.Contains(currentCountry.Value))
                            {
                                _audioDownloadLanguagePriority.Add(currentCountry);
                                addedCodes.Add(currentCountry.Value);
                            }
                        }
                        
                        // 2. Add English (always second priority)
                        var english = allCountries.FirstOrDefault(x => x.Value == "en");
                        // A FirstOrDefault miss returns a pair with null key and value, and since
                        // every Country entry has non-null strings, comparing with default
                        // reliably detects a miss.
                        if (!english.Equals(default(KeyValuePair<string, string>)) && !addedCodes.Contains("en"))
                        {
                            _audioDownloadLanguagePriority.Add(english);
                            addedCodes.Add("en");
                        }
                        
                        // 3. Add other common languages found in the Country list
                        var commonLanguageCodes = new[] { "en", "fr", "de", "it", "es", "ar", "tr", "ru", "th", "in", "id", "zh-CN", "pt-PT", "pt", "hi", "ja", "ko" };
                        foreach (var langCode in commonLanguageCodes)
                        {
                            // The set of added codes stops languages added in the first two steps,
                            // such as "en" or the interface language, from appearing twice.
                            if (!addedCodes.Contains(langCode))
                            {
                                var country = allCountries.FirstOrDefault(x => x.Value == langCode);
                                if (!country.Equals(default(KeyValuePair<string, string>)))
                                {
                                    _audioDownloadLanguagePriority.Add(country);
                                    addedCodes.Add(langCode);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Log current order if values exist
                    DalroTia.Resources.Helper.AppLogger.Info($"[AudioDownloadLanguagePriority] Getter: _audioDownloadLanguagePriority is not null, count: {_audioDownloadLanguagePriority.Count}", "SettingModel");
                    // Every read of an existing list writes log entries, so frequent reads from
                    // bindings add log output.
                    if (_audioDownloadLanguagePriority.Count > 0)
                    {
                        // Only the first five entries are logged, in "Name(code)" form joined by "
                        // > ".
                        var orderText = string.Join(" > ", _audioDownloadLanguagePriority.Take(5).Select(x => $"{x.Key}({x.Value})"));
                        DalroTia.Resources.Helper.AppLogger.Info($"[AudioDownloadLanguagePriority] Getter: returning existing priorities, first 5: {orderText}", "SettingModel");
                    }
                }
                return _audioDownloadLanguagePriority;
            }
            set
            {
                // Counts are taken before assignment so the log shows the old and new sizes side
                // by side.
                int oldCount = _audioDownloadLanguagePriority?.Count ?? 0;
                int newCount = value?.Count ?? 0;
                DalroTia.Resources.Helper.AppLogger.Info($"[AudioDownloadLanguagePriority] Setter called: oldCount={oldCount}, newCount={newCount}", "SettingModel");
                if (value != null && value.Count > 0)
                {
                    var orderText = string.Join(" > ", value.Take(5).Select(x => $"{x.Key}({x.Value})"));
                    DalroTia.Resources.Helper.AppLogger.Info($"[AudioDownloadLanguagePriority] New priorities: {orderText}", "SettingModel");
                }
                // SetProperty compares references, so assigning the same collection instance
                // raises no PropertyChanged, even though SettingsChanged below still fires.
                SetProperty(ref _audioDownloadLanguagePriority, value);
                DalroTia.Resources.Helper.AppLogger.Info($"[AudioDownloadLanguagePriority] After SetProperty, _audioDownloadLanguagePriority count: {_audioDownloadLanguagePriority?.Count ?? 0}", "SettingModel");
                // Raised on every assignment; reordering or editing the existing collection in
                // place does not pass through this setter, so no SettingsChanged is raised for
                // those changes.
                SettingsChanged?.Invoke();
                DalroTia.Resources.Helper.AppLogger.Info("[AudioDownloadLanguagePriority] SettingsChanged event invoked", "SettingModel");
            }
        }

        /// <summary>
        /// Built once on first read and cached; the index properties depend on its order, so
        /// inserting or moving an entry shifts the meaning of any index.
        /// </summary>
        private List<KeyValuePair<string, string>> _country;
        /// <summary>
        /// Skipped by Newtonsoft.Json, so the table is always rebuilt from code and never read from
        /// saved settings.
        /// </summary>
        [JsonIgnore]
        public List<KeyValuePair<string, string>> Country
        {
            get
            {
                // Each pair is display name as Key and language code as Value; lookups elsewhere
                // in this class match on Value only.
                return _country ?? (_country = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Afrikaans", "af"),
                    new KeyValuePair<string, string>("Aghem", "agq"),
                    new KeyValuePair<string, string>("Akan", "ak"),
                    new KeyValuePair<string, string>("Albanian", "sq"),
                    new KeyValuePair<string, string>("Amharic", "am"),
                    new KeyValuePair<string, string>("Arabic", "ar"),
                    new KeyValuePair<string, string>("Armenian", "hy"),
                    new KeyValuePair<string, string>("Assamese", "as"),
                    new KeyValuePair<string, string>("Asu", "asa"),
                    new KeyValuePair<string, string>("Aymara", "ay"),
                    new KeyValuePair<string, string>("Azerbaijani", "az"),
                    new KeyValuePair<string, string>("Bambara", "bm"),
                    new KeyValuePair<string, string>("Basque", "eu"),
                    new KeyValuePair<string, string>("Belarusian", "be"),
                    new KeyValuePair<string, string>("Bemba", "bem"),
                    new KeyValuePair<string, string>("Bena", "bez"),
                    new KeyValuePair<string, string>("Bengali", "bn"),
                    new KeyValuePair<string, string>("Bhojpuri", "bho"),
                    new KeyValuePair<string, string>("Bodo", "brx"),
                    new KeyValuePair<string, string>("Bosnian", "bs"),
                    new KeyValuePair<string, string>("Breton", "br"),
                    new KeyValuePair<string, string>("Bulgarian", "bg"),
                    new KeyValuePair<string, string>("Burmese", "my"),

                    new KeyValuePair<string, string>("Catalan", "ca"),
                    new KeyValuePair<string, string>("Cebuano", "ceb"),
                    new KeyValuePair<string, string>("Central Atlas Tamazight", "tzm"),
                    new KeyValuePair<string, string>("Cherokee", "chr"),
                    new KeyValuePair<string, string>("Chiga", "cgg"),
                    new KeyValuePair<string, string>("Chinese (Simplified)", "zh-CN"),
                    new KeyValuePair<string, string>("Chinese (Traditional)", "zh-TW"),
                    new KeyValuePair<string, string>("Cornish", "kw"),
                    new KeyValuePair<string, string>("Corsican", "co"),
                    new KeyValuePair<string, string>("Croatian", "hr"),
                    new KeyValuePair<string, string>("Czech", "cs"),
                    new KeyValuePair<string, string>("Danish", "da"),
                    new KeyValuePair<string, string>("Dhivehi", "dv"),
                    new KeyValuePair<string, string>("Dogri", "doi"),
                    new KeyValuePair<string, string>("Duala", "dua"),
                    new KeyValuePair<string, string>("Dutch", "nl"),
                    new KeyValuePair<string, string>("Dzongkha", "dz"),

                    new KeyValuePair<string, string>("Embu", "ebu"),
                    new KeyValuePair<string, string>("English", "en"),
                    new KeyValuePair<string, string>("Esperanto", "eo"),
                    new KeyValuePair<string, string>("Estonian", "et"),
                    new KeyValuePair<string, string>("Ewe", "ee"),
                    new KeyValuePair<string, string>("Ewondo", "ewo"),
                    new KeyValuePair<string, string>("Faroese", "fo"),
                    new KeyValuePair<string, string>("Filipino", "fil"),
                    new KeyValuePair<string, string>("Finnish", "fi"),
                    new KeyValuePair<string, string>("French", "fr"),
                    new KeyValuePair<string, string>("Frisian", "fy"),
                    new KeyValuePair<string, string>("Fulah", "ff"),
                    new KeyValuePair<string, string>("Galician", "gl"),
                    new KeyValuePair<string, string>("Ganda", "lg"),
                    new KeyValuePair<string, string>("Georgian", "ka"),
                    new KeyValuePair<string, string>("German", "de"),
                    new KeyValuePair<string, string>("Greek", "el"),
                    new KeyValuePair<string, string>("Guarani", "gn"),
                    new KeyValuePair<string, string>("Gujarati", "gu"),
                    new KeyValuePair<string, string>("Gusii", "guz"),

                    new KeyValuePair<string, string>("Haitian Creole", "ht"),
                    new KeyValuePair<string, string>("Hausa", "ha"),
                    new KeyValuePair<string, string>("Hawaiian", "haw"),
                    new KeyValuePair<string, string>("Hebrew", "he"),
                    new KeyValuePair<string, string>("Hindi", "hi"),
                    new KeyValuePair<string, string>("Hmong", "hmn"),
                    new KeyValuePair<string, string>("Hungarian", "hu"),
                    new KeyValuePair<string, string>("Icelandic", "is"),
                    new KeyValuePair<string, string>("Igbo", "ig"),
                    new KeyValuePair<string, string>("Ilocano", "ilo"),
                    new KeyValuePair<string, string>("Indonesian", "in"),
                    new KeyValuePair<string, string>("Irish", "ga"),
                    new KeyValuePair<string, string>("Italian", "it"),

                    new KeyValuePair<string, string>("Japanese", "ja"),
                    new KeyValuePair<string, string>("Javanese", "jv"),
                    new KeyValuePair<string, string>("Jola-Fonyi", "dyo"),

                    new KeyValuePair<string, string>("Kabuverdianu", "kea"),
                    new KeyValuePair<string, string>("Kabyle", "kab"),
                    new KeyValuePair<string, string>("Kalaallisut", "kl"),
                    new KeyValuePair<string, string>("Kamba", "kam"),
                    new KeyValuePair<string, string>("Kannada", "kn"),
                    new KeyValuePair<string, string>("Kashmiri", "ks"),
                    new KeyValuePair<string, string>("Kazakh", "kk"),
                    new KeyValuePair<string, string>("Khmer", "km"),
                    new KeyValuePair<string, string>("Kikuyu", "ki"),
                    new KeyValuePair<string, string>("Kinyarwanda", "rw"),
                    new KeyValuePair<string, string>("Konkani", "gom"),
                    new KeyValuePair<string, string>("Korean", "ko"),
                    new KeyValuePair<string, string>("Koyra Chiini", "khq"),
                    new KeyValuePair<string, string>("Krio", "kri"),
                    new KeyValuePair<string, string>("Kurdish (Kurmanji)", "ku"),
                    new KeyValuePair<string, string>("Kurdish (Sorani)", "ckb"),
                    new KeyValuePair<string, string>("Kwasio", "nmg"),
                    new KeyValuePair<string, string>("Kyrgyz", "ky"),
                    new KeyValuePair<string, string>("Lakota", "lkt"),
                    new KeyValuePair<string, string>("Lao", "lo"),
                    new KeyValuePair<string, string>("Latin", "la"),
                    new KeyValuePair<string, string>("Latvian", "lv"),
                    new KeyValuePair<string, string>("Lingala", "ln"),
                    new KeyValuePair<string, string>("Lithuanian", "lt"),
                    new KeyValuePair<string, string>("Luba-Katanga", "lu"),
                    new KeyValuePair<string, string>("Luxembourgish", "lb"),

                    new KeyValuePair<string, string>("Macedonian", "mk"),
                    new KeyValuePair<string, string>("Machame", "jmc"),
                    new KeyValuePair<string, string>("Maithili", "mai"),
                    new KeyValuePair<string, string>("Makonde", "kde"),
                    new KeyValuePair<string, string>("Malagasy", "mg"),
                    new KeyValuePair<string, string>("Malay", "ms"),
                    new KeyValuePair<string, string>("Malayalam", "ml"),
                    new KeyValuePair<string, string>("Maltese", "mt"),
                    new KeyValuePair<string, string>("Manx", "gv"),
                    new KeyValuePair<string, string>("Maori", "mi"),
                    new KeyValuePair<string, string>("Marathi", "mr"),
                    new KeyValuePair<string, string>("Masai", "mas"),
                    new KeyValuePair<string, string>("Meiteilon (Manipuri)", "mni-Mtei"),
                    new KeyValuePair<string, string>("Meru", "mer"),
                    new KeyValuePair<string, string>("Mizo", "lus"),
                    new KeyValuePair<string, string>("Mongolian", "mn"),
                    new KeyValuePair<string, string>("Morisyen", "mfe"),
                    new KeyValuePair<string, string>("Mundang", "mua"),



                    new KeyValuePair<string, string>("Nama", "naq"),
                    new KeyValuePair<string, string>("Nepali", "ne"),
                    new KeyValuePair<string, string>("Ngomba", "jgo"),
                    new KeyValuePair<string, string>("North Ndebele", "nd"),
                    new KeyValuePair<string, string>("Norwegian Bokm氓l", "nb"),
                    new KeyValuePair<string, string>("Norwegian Nynorsk", "nn"),
                    new KeyValuePair<string, string>("Nuer", "nus"),
                    new KeyValuePair<string, string>("Nyanja (Chichewa)", "ny"),
                    new KeyValuePair<string, string>("Nyankole", "nyn"),

                    new KeyValuePair<string, string>("Oriya", "or"),
                    new KeyValuePair<string, string>("Oromo", "om"),
                    new KeyValuePair<string, string>("Pashto", "ps"),
                    new KeyValuePair<string, string>("Persian", "fa"),
                    new KeyValuePair<string, string>("Polish", "pl"),
                    new KeyValuePair<string, string>("Portuguese", "pt"),
                    new KeyValuePair<string, string>("Portuguese (BR)", "pb"),
                    new KeyValuePair<string, string>("Punjabi", "pa"),

                    new KeyValuePair<string, string>("Quechua", "qu"),

                    new KeyValuePair<string, string>("Romanian", "ro"),
                    new KeyValuePair<string, string>("Romansh", "rm"),
                    new KeyValuePair<string, string>("Rundi", "rn"),
                    new KeyValuePair<string, string>("Russian", "ru"),

                    new KeyValuePair<string, string>("Samburu", "saq"),
                    new KeyValuePair<string, string>("Samoan", "sm"),
                    new KeyValuePair<string, string>("Sango", "sg"),
                    new KeyValuePair<string, string>("Sangu", "sbp"),
                    new KeyValuePair<string, string>("Sanskrit", "sa"),
                    new KeyValuePair<string, string>("Scots Gaelic", "gd"),
                    new KeyValuePair<string, string>("Sena", "she"),
                    new KeyValuePair<string, string>("Sepedi", "nso"),
                    new KeyValuePair<string, string>("Serbian", "sr"),
                    new KeyValuePair<string, string>("Sesotho", "st"),
                    new KeyValuePair<string, string>("Shambala", "ksb"),
                    new KeyValuePair<string, string>("Shona", "sn"),
                    new KeyValuePair<string, string>("Sichuan Yi", "ii"),
                    new KeyValuePair<string, string>("Sindhi", "sd"),
                    new KeyValuePair<string, string>("Sinhala", "si"),
                    new KeyValuePair<string, string>("Slovak", "sk"),
                    new KeyValuePair<string, string>("Slovenian", "sl"),
                    new KeyValuePair<string, string>("Soga", "xog"),
                    new KeyValuePair<string, string>("Somali", "so"),
                    new KeyValuePair<string, string>("Spanish", "es"),
                    new KeyValuePair<string, string>("Standard Moroccan Tamazight", "zgh"),
                    new KeyValuePair<string, string>("Sundanese", "su"),
                    new KeyValuePair<string, string>("Swahili", "sw"),
                    new KeyValuePair<string, string>("Swedish", "sv"),
                    new KeyValuePair<string, string>("Swiss German", "gsw"),

                    new KeyValuePair<string, string>("Tachelhit", "shi"),
                    new KeyValuePair<string, string>("Taita", "dav"),
                    new KeyValuePair<string, string>("Tajik", "tg"),
                    new KeyValuePair<string, string>("Tamil", "ta"),
                    new KeyValuePair<string, string>("Tasawaq", "twq"),
                    new KeyValuePair<string, string>("Tatar", "tt"),
                    new KeyValuePair<string, string>("Telugu", "te"),
                    new KeyValuePair<string, string>("Thai", "th"),
                    new KeyValuePair<string, string>("Tibetan", "bo"),
                    new KeyValuePair<string, string>("Tigrinya", "ti"),
                    new KeyValuePair<string, string>("Tongan", "to"),
                    new KeyValuePair<string, string>("Tsonga", "ts"),
                    new KeyValuePair<string, string>("Turkish", "tr"),
                    new KeyValuePair<string, string>("Turkmen", "tk"),

                    new KeyValuePair<string, string>("Ukrainian", "uk"),
                    new KeyValuePair<string, string>("Urdu", "ur"),
                    new KeyValuePair<string, string>("Uyghur", "ug"),
                    new KeyValuePair<string, string>("Uzbek", "uz"),

                    new KeyValuePair<string, string>("Vai", "vai"),
                    new KeyValuePair<string, string>("Vietnamese", "vi"),
                    new KeyValuePair<string, string>("Vunjo", "vun"),

                    new KeyValuePair<string, string>("Welsh", "cy"),

                    new KeyValuePair<string, string>("Xhosa", "xh"),

                    new KeyValuePair<string, string>("Yangben", "yav"),
                    new KeyValuePair<string, string>("Yiddish", "yi"),
                    new KeyValuePair<string, string>("Yoruba", "yo"),

                    new KeyValuePair<string, string>("Zarma", "dje"),
                    new KeyValuePair<string, string>("Zulu", "zu")
                });
            }
        }
        private double? _browserZoom;
        public double BrowserZoom
        {
            // The first read stores 90 in the field, so later reads and serialization return 90
            // even if nothing was ever assigned.
            get => _browserZoom ?? (_browserZoom = 90).Value;
            set
            {
                // Stores without range checks or comparison and raises only SettingsChanged.
                _browserZoom = value;
                SettingsChanged?.Invoke();
            }
        }
        private TestNetworkItem _server;
        public TestNetworkItem Server
        {
            // The lazy default is an item with id 1 and country "AUTO", stored in the field on
            // first read.
            get { return _server ?? (_server = new TestNetworkItem() { id = 1, country = "AUTO" }); }
            // Only PropertyChanged is raised, and only for a different reference; this setter does
            // not raise SettingsChanged.
            set { SetProperty(ref _server, value); }
        }
        private bool _isOld;
        public bool IsOld
        {
            get
            {
                return _isOld;
            }
            set
            {
                // Plain setting: stored without comparison, then SettingsChanged.
                _isOld = value; SettingsChanged?.Invoke();
            }
        }

        private PlayerEngine _engine;
        public PlayerEngine Engine
        {
            get { return _engine; }
            set
            {
                // SetProperty returns false when the engine is unchanged, and the early return
                // skips both the IsFlyleaf notification and SettingsChanged.
                if (!SetProperty(ref _engine, value)) return;
                // IsFlyleaf has no backing field, so this explicit notification is the only way
                // bindings on it learn that Engine changed.
                RaisePropertyChanged(nameof(IsFlyleaf));
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Read-only mirror of Engine == FFmpeg; notifies when Engine changes
        /// so bindings refresh.
        /// </summary>
        public bool IsFlyleaf
        {
            // Evaluated on every read; true only for the FFmpeg engine value.
            get => Engine == PlayerEngine.FFmpeg;
            // No setter: to switch, assign Engine directly.
        }

        /// <summary>
        /// Solve black screen issue when toggling engines or fullscreen
        /// </summary>
        private bool _isSolveBlackScreen = false;
        /// <summary>
        /// Plain switch: stored without comparison, and only SettingsChanged is raised.
        /// </summary>
        public bool IsSolveBlackScreen
        {
            get => _isSolveBlackScreen;
            set
            {
                _isSolveBlackScreen = value;
                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Alternative spellings of language codes mapped onto the codes used
        /// in Country.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> CountryCodeAliases =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "iw", "he" }, { "id", "in" }, { "jw", "jv" }, { "tl", "fil" },
                { "pt-PT", "pt" }, { "pt-BR", "pb" },
                { "zh", "zh-CN" }, { "zh-Hans", "zh-CN" }, { "zh-Hant", "zh-TW" },
                { "zh-HK", "zh-TW" }, { "zh-MO", "zh-TW" }, { "zh-SG", "zh-CN" },
                { "nb-NO", "nb" }, { "nn-NO", "nn" }, { "no", "nb" },
            };

        /// <summary>
        /// Language codes in the legacy order; never reorder.
        /// </summary>
        private static readonly string[] LegacyCountryCodes = new[] {
            "af", "agq", "ak", "sq", "am", "ar", "hy", "as", "asa", "az", "bm", "eu",
            "be", "bem", "bez", "bn", "brx", "bs", "br", "bg", "my", "ca", "tzm",
            "chr", "cgg", "zh-CN", "zh-TW", "kw", "hr", "cs", "da", "dua", "nl",
            "dz", "ebu", "en", "eo", "et", "ee", "ewo", "fo", "fil", "fi", "fr",
            "ff", "gl", "lg", "ka", "de", "el", "gu", "guz", "ha", "he", "hi",
            "iw", "hi", "hu", "is", "ig", "in", "ga", "it", "dyo", "kea", "kab",
            "kl", "kam", "kn", "ku", "ckb", "ks", "kk", "km", "ki", "rw", "ko",
            "khq", "nmg", "lkt", "lo", "lv", "ln", "lt", "lu", "mk", "jmc", "kde",
            "mg", "ms", "ml", "mt", "gv", "mr", "mas", "mer", "mn", "mfe", "mua",
            "naq", "ne", "jgo", "nd", "nb", "nn", "nus", "nyn", "or", "om", "ps",
            "fa", "pl", "pt", "pb", "pa", "ro", "rm", "rn", "ru", "saq", "sg",
            "sbp", "she", "sr", "ksb", "sn", "ii", "si", "sk", "sl", "xog", "so",
            "es", "zgh", "sw", "sv", "gsw", "shi", "dav", "ta", "twq", "te", "th",
            "bo", "ti", "to", "tr", "uk", "ur", "ug", "uz", "vai", "vi", "vun",
            "cy", "yav", "yo", "dje", "zu", "ja" };

    }
}
