// Stand-in for WPFLocalizeExtension (not served by any registry): the culture setting and the
// "assembly:dictionary:key" lookup in the assembly's .resx resources that MeterUP calls.
using System;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();
        /// <summary>
        /// This is a plain property in this stub, so setting it only affects later lookups. The
        /// library's LocalizeDictionary also refreshes every bound localized value when the culture
        /// changes.
        /// </summary>
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
    }
}

namespace WPFLocalizeExtension.Extensions
{
    public class LocExtension
    {
        private readonly string key;

        public LocExtension(string key)
        {
            this.key = key;
        }
        public bool ResolveLocalizedValue(out string resolvedValue)
        {
            string[] part = key.Split(':');
            var asm = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == part[0]);
            string res = asm.GetManifestResourceNames().First(n => n.EndsWith("." + part[1] + ".resources"));
            resolvedValue = new ResourceManager(res.Substring(0, res.Length - ".resources".Length), asm)
                .GetString(part[2], Engine.LocalizeDictionary.Instance.Culture);
            return resolvedValue != null;
        }
    }
}
