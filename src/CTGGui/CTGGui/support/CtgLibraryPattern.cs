/*
 * Wraps one library pattern for display, keeping its raw XML in Data and the parsed CtgPatternType
 * in Pattern. Equality and hashing use Id, Data and Source, so two wrappers with the same XML and
 * source match even when their Pattern objects differ.
 */
using System;
using Zalrevel.ScenarioFileLib;

namespace CtgGUI
{
    /// <summary>
    /// Helper class for showing a CTG library pattern in an UI control.
    /// </summary>
    public class CtgLibraryPattern
    {
        private string xml = null;

        public string Id { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Setting Data reparses the text into a fresh Pattern; null or empty text clears Pattern
        /// instead.
        /// </summary>
        public string Data
        {
            get
            {
                return xml;
            }
            set
            {
                xml = value;
                if (string.IsNullOrEmpty(xml))
                {
                    Pattern = null;
                    return;
                }
                Pattern = new CtgPatternType();
                Pattern.FromXml(xml);
            }
        }
        public CtgPatternType Pattern { get; set; }
        /// <summary>
        /// Null when no pattern is parsed or its description is not marked valid.
        /// </summary>
        public string Description
        {
            get
            {
                if (Pattern != null && Pattern.IsValidDescription)
                {
                    return Pattern.Description;
                }
                return null;
            }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + (Id == null ? 0 : Id.GetHashCode());
                hash = hash * 23 + (Data == null ? 0 : Data.GetHashCode());
                hash = hash * 23 + (Source == null ? 0 : Source.GetHashCode());
                return hash;
            }
        }

        /// <summary>
        /// Comparing run-time types means a subclass instance never equals a base instance with the
        /// same fields.
        /// </summary>
        public override bool Equals(Object obj)
        {
            //
            // Check for null values and compare run-time types.
            //
            if (obj == null || GetType() != obj.GetType())
                return false;

            CtgLibraryPattern p = (CtgLibraryPattern)obj;
            return (Id == p.Id && Data == p.Data && Source == p.Source);
        }

        /// <summary>
        /// Resolves to the static object.Equals, which returns true for two nulls, false when only
        /// one is null, and otherwise calls the Equals override.
        /// </summary>
        public static bool operator ==(CtgLibraryPattern patt1, CtgLibraryPattern patt2)
        {
            return CtgLibraryPattern.Equals(patt1, patt2);
        }
        public static bool operator !=(CtgLibraryPattern patt1, CtgLibraryPattern patt2)
        {
            return !CtgLibraryPattern.Equals(patt1, patt2);
        }

    }
}
