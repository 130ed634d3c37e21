// Stand-in for the suite's translation library (SapsCommonResources), which can't be had.
// Texts go through gettext (the NGettext package): catalogs "ctg" under <app folder>/locale/<culture>/LC_MESSAGES.
// A key with no translation comes back as itself.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using NGettext;

namespace SapsCommonResources
{
    public static class Translator
    {
        private static ICatalog catalog;

        public static string Locale
        {
            get { return CultureInfo.CurrentUICulture.Name; }
        }

        public static string gettextTranslate(string key, bool reportMissing = true)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }
            if (catalog == null)
            {
                catalog = new Catalog("ctg", Path.Combine(AppContext.BaseDirectory, "locale"), CultureInfo.CurrentUICulture);
            }
            var text = catalog.GetString(key);
            if (reportMissing && text == key)
            {
                Trace.WriteLine("No translation: " + key);
            }
            return text;
        }
    }

    public class SessionResources
    {
        private static SessionResources instance;

        public static SessionResources Get()
        {
            if (instance == null)
            {
                instance = new SessionResources();
            }
            return instance;
        }

        public bool Translate(string key, string context, out string result)
        {
            result = Translator.gettextTranslate(key, false);
            return result != key;
        }

        public bool TranslateResponseValue(string response, string value, bool reportMissing, ref string result)
        {
            string text;
            if (Translate(response + "_" + value, null, out text))
            {
                result = text;
                return true;
            }
            return false;
        }

        public bool TranslatePresentation(string key, out string result)
        {
            return Translate(key, null, out result);
        }
    }

    public static class GUITranslations
    {
        public static string DialogTitle_ManagePresets
        {
            get { return Translator.gettextTranslate("DialogTitle_ManagePresets", false); }
        }

        public static string DialogTitle_EFMEditor
        {
            get { return Translator.gettextTranslate("DialogTitle_EFMEditor", false); }
        }
    }
}
