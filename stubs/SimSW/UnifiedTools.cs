// Stand-in for the suite's file location library (UnifiedTools), which can't be had.
// Paths are real folders under the given base path; its Windows separators are mapped to the platform's.
using System;
using System.IO;

namespace UnifiedTools
{
    public enum FileLocationEnum
    {
        CTGData
    }

    public class FileLocationManager
    {
        private readonly string basePath;

        public FileLocationManager(bool commonLocations, string basePath, string locale)
        {
            this.basePath = basePath.Replace('\\', Path.DirectorySeparatorChar);
        }

        // The CTG folder doesn't depend on the patient's age group, so the thresholds are not kept.
        public void SetAgeThresholds(int geriatric, int adult, int child)
        {
        }

        public string GetPath(FileLocationEnum location, bool create)
        {
            var path = Path.Combine(basePath, location == FileLocationEnum.CTGData ? "CTG" : location.ToString());
            if (create)
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public static string TranslatePresentationEnumWithInvariantCulture(string enumName, string value)
        {
            return value;
        }
    }
}
