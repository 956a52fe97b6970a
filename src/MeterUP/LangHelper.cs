/*
 * Resolves a localized string through WPFLocalizeExtension from the running assembly, a resource
 * file and a key.
 */
using System.Reflection;
using System.Windows;
using System.Runtime;
using MahApps.Metro.Controls;
using WPFLocalizeExtension.Extensions;

namespace MeterUP
{
    public static class LangHelper
    {
        public static string GetLocalizedString(string key, string resourceFileName = "Langs", bool addSpaceAfter = false)
        {
            string localized = string.Empty;
            string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            // For key "Title" and defaults, the lookup key reads "<assembly>:Langs:Title"; the
            // result arrives through the out parameter.
            new LocExtension($"{assemblyName}:{resourceFileName}:{key}").ResolveLocalizedValue(out localized);
            if (addSpaceAfter)
            {
                localized += " ";
            }
            return localized;
        }
    }
}
