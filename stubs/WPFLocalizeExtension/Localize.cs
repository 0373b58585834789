// Stand-in for WPFLocalizeExtension: the shared culture and the lookup of "Assembly:Dictionary:Key" in compiled resources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        public static readonly LocalizeDictionary Instance = new LocalizeDictionary();

        public CultureInfo Culture { get; set; }

        private LocalizeDictionary()
        {
            Culture = CultureInfo.CurrentUICulture;
        }
    }
}

namespace WPFLocalizeExtension.Extensions
{
    using WPFLocalizeExtension.Engine;

    public class LocTextExtension
    {
        private readonly string _key;

        public LocTextExtension(string key)
        {
            _key = key;
        }

        /// <summary>
        /// Looks the key up in the resources "Assembly.Resources.Dictionary" of the loaded assembly named Assembly;
        /// a key that they do not hold throws.
        /// </summary>
        public bool ResolveLocalizedValue(out string value)
        {
            value = null;
            var parts = _key.Split(':');
            if (parts.Length != 3) return false;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == parts[0]);
            if (assembly == null) return false;
            value = new ResourceManager(parts[0] + ".Resources." + parts[1], assembly).GetString(parts[2], LocalizeDictionary.Instance.Culture);
            if (value == null)
                throw new KeyNotFoundException(string.Format("No resource \"{0}\" in {1}.Resources.{2}", parts[2], parts[0], parts[1]));
            return true;
        }
    }
}
