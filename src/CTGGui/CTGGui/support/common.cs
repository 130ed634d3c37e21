/*
 * Process-wide helper reached through Get(), which builds one instance on the first call. The
 * constructor sets up a FileLocationManager under the common application data folder, using the
 * locale from Translator and the age thresholds from the manikin capabilities model. That manager
 * then resolves the user CTG directory. The other members read app settings and tell the monitor
 * build apart by the entry assembly's name.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Reflection;
using UnifiedTools;
using SapsCommonResources;
using System.IO.IsolatedStorage;
using Zalrevel.ManikinCapabilitiesHelper;

namespace CtgGUI
{
    class Common
    {
        //
        // Singleton.
        //
        private static Common instance = null;

        private FileLocationManager unifiedLocations = null;
        internal static Common Get()
        {
            if (instance == null) instance = new Common();

            return instance;
        }
        internal Common()
        {
            this.unifiedLocations = new FileLocationManager(true, System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Zalrevel Medical\\SimSW\\", Translator.Locale);

            ManikinCapabilitiesModel capabilities = ManikinCapabilitiesModel.get();
            unifiedLocations.SetAgeThresholds(capabilities.AgeThresholdGeriatric_Years, capabilities.AgeThresholdAdult_Years, capabilities.AgeThresholdChild_Years);
        }

        /// <summary>
        /// True only when the app setting exists and reads "true" in any letter case; a missing key
        /// or any other text gives false.
        /// </summary>
        internal bool GetBoolSetting(String settingString)
        {
            string element = ConfigurationManager.AppSettings[settingString];
            return element != null && element.Length > 0 && element.ToLower() == "true";
        }
        
        internal bool IsInstructorApplication
        {
            // Instructor settings.
            get
            {
                return GetBoolSetting("enableInstructorMonitor");
            }
        }

        internal static bool IsPM()
        {

            try
            {
                // Any exception, such as when no entry assembly is available, counts as not being
                // the monitor.
                return Assembly.GetEntryAssembly().GetName().FullName.ToLower().Contains("monitor");
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal string GetApplicationParameterListName(string org)
        {
            // Designtime give the base name because the license manager needs it.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return org;
            }
            else
            {
                // At runtime the monitor application appends "_PM", so "Params" becomes
                // "Params_PM".
                return IsPM() ? org + "_PM" : org;
            }
        }

        internal string GetUserCtgDirectory()
        {
            return unifiedLocations.GetPath(FileLocationEnum.CTGData, true);
        }
    }
}
