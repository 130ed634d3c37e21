/*
 * Binding converters that turn view-model values into brushes, booleans or translated text for
 * XAML. Integer and enum inputs map straight to a result. The label-background converter reads the
 * alarm thresholds on Grid_VM and walks them from the top band down. The translation converter
 * tries Translator first and then SessionResources, treating an unchanged lookup result as "not
 * found". The converters share no state; only the background converter keeps two static brushes.
 * Three of the five ConvertBack methods return null, so those bindings work one way.
 */
using System;
using System.Linq;
using System.Windows.Data;
using CtgGUI.Ctg;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using SapsCommonResources;
using UnifiedTools;

namespace CtgGUI
{
    /// <summary>
    /// Picks a brush from the remainder of an integer divided by 9, so colors repeat every nine
    /// values: 10 gives 1, which is Orange. Any non-int input yields null.
    /// </summary>
    public class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int)
            {
                switch ((int)value % 9)
                {
                    case 0:
                        return Brushes.Gray;
                    case 1:
                        return Brushes.Orange;
                    case 2:
                        return Brushes.Green;
                    case 3:
                        return Brushes.Pink;
                    case 4:
                        return Brushes.Purple;
                    case 5:
                        return Brushes.Yellow;
                    case 6:
                        return Brushes.Brown;
                    case 7:
                        return Brushes.LightGray;
                    case 8:
                        return Brushes.Beige;
                    default:
                        // Reached only for negative input, because the C# remainder keeps the
                        // dividend's sign: -1 % 9 is -1, which gives White.
                        return Brushes.White;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives a bool that is true when the bound enum value equals the member named by the string
    /// converter parameter.
    /// </summary>
    public class EnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,System.Globalization.CultureInfo culture)
        {
            string parameterString = parameter as string;
            if (parameterString == null)
                return DependencyProperty.UnsetValue;

            // A value with no named member, such as a cast number, yields UnsetValue rather than
            // false.
            if (Enum.IsDefined(value.GetType(), value) == false)
                return DependencyProperty.UnsetValue;

            object parameterValue = null;
            // A parameter that names no member makes Parse throw. The exception is swallowed,
            // parameterValue stays null, and the result is false.
            try
            {
                parameterValue = Enum.Parse(value.GetType(), parameterString);
            }
            catch (Exception)
            {
            }
            return parameterValue != null && parameterValue.Equals(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string parameterString = parameter as string;
            // Only a true value writes back. False returns UnsetValue, so the source keeps its
            // current member.
            if (parameterString == null || value.Equals(false))
                return DependencyProperty.UnsetValue;

            return Enum.Parse(targetType, parameterString);
        }
    }

    /// <summary>
    /// Negates a bool in both directions; the input must be a boxed bool or the cast throws.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }

    /// <summary>
    /// Colors a numeric axis label from the FHR bands on Grid_VM. Above UpperRedLevel or below
    /// LowerRedLevel is light red. Between a red level and its yellow level is light yellow.
    /// Between the two yellow levels is white.
    /// </summary>
    public class TextBkgConverter : IMultiValueConverter
    {
        private static SolidColorBrush LightRedColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#FDDEE2");
        private static SolidColorBrush LightYellowColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFAEE");

        public object Convert(
            object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // Expects exactly two values, the label text and the owning Grid_VM; anything else
            // yields null.
            if (values.Length != 2 || !(values[0] is string) || !(values[1] is Grid_VM))
            { 
                return null;
            }

            string label = (string)values[0];
            Grid_VM parent = values[1] as Grid_VM;

            // Decides the band for a label lying exactly on a threshold: "True" takes the band
            // above the threshold, anything else the band below.
            bool isMaximum = (string)parameter == "True";

          
           
            // the line is valid
            int y;
            if (int.TryParse(label, out y))
            {
                // Stays white when "True" is passed and the label is at or past MaxValue, or when
                // it isn't and the label is at or past MinValue. Every label on a grid that is not
                // an FHR setup is white too.
                if (isMaximum && y >= parent.MaxValue || !isMaximum && y <= parent.MinValue)
                    return Brushes.White;
                 else if (!parent.IsFHRSetup)
                    return Brushes.White;
                else if (y > Grid_VM.UpperRedLevel)
                    return LightRedColor;
                else if (y == Grid_VM.UpperRedLevel)
                {
                    // With UpperRedLevel 180 and UpperYellowLevel 160, label 180 is red above and
                    // yellow below. If the yellow level were not under 180, the side below would
                    // be white.
                    if (isMaximum)
                        return LightRedColor;
                    else if(y > Grid_VM.UpperYellowLevel)
                        return LightYellowColor;
                    else
                        return Brushes.White;
                    
                }
                else if (y > Grid_VM.UpperYellowLevel && Grid_VM.UpperYellowLevel < Grid_VM.UpperRedLevel)
                     return LightYellowColor;
                else if (y == Grid_VM.UpperYellowLevel && Grid_VM.UpperYellowLevel < Grid_VM.UpperRedLevel)
                {
                    // Reached for a label equal to UpperYellowLevel when that level lies below
                    // UpperRedLevel: yellow above it, white below it.
                    if (isMaximum)
                        return LightYellowColor;
                    else
                        return Brushes.White;
                }
                else if (y > Math.Max(Grid_VM.LowerYellowLevel, Grid_VM.LowerRedLevel))
                    return Brushes.White;
                else if(Grid_VM.LowerYellowLevel > Grid_VM.LowerRedLevel)
                {
                    // A lower yellow band exists only when LowerYellowLevel is above
                    // LowerRedLevel. With 110 and 100, label 105 is yellow. Label 110 is white
                    // above and yellow below, and label 100 is yellow above and red below.
                    if (y == Grid_VM.LowerYellowLevel)
                    {
                        if (isMaximum)
                            return Brushes.White;
                        else
                            return LightYellowColor;
                    }
                    else if (y > Grid_VM.LowerRedLevel)
                        return LightYellowColor;
                    else if (y == Grid_VM.LowerRedLevel)
                    {
                        if (isMaximum)
                            return LightYellowColor;
                        else
                            return LightRedColor;
                    }
                }
                // Reached when there is no lower yellow band or the label lies below
                // LowerRedLevel. A label on LowerRedLevel is white above and red below, and any
                // lower label is red.
                if (y == Grid_VM.LowerRedLevel)
                {
                    if (isMaximum)
                        return Brushes.White;
                    else
                        return LightRedColor;
                }
                else
                    return LightRedColor;

                 
                
            }
            else if (parent.IsFHRSetup)
            {
                // A non-numeric label on an FHR grid is white below. Above, it is red when YMin
                // plus YLabelTickOffset lies under LowerRedLevel, and yellow otherwise.
                if (!isMaximum)
                {
                    return Brushes.White;
                }
                else if (parent.Setup.YMin + parent.Setup.YLabelTickOffset < Grid_VM.LowerRedLevel) 
                {
                    return LightRedColor;
                }
                return LightYellowColor;
            }
            else if (!isMaximum)
                return Brushes.White;
            else
                return Brushes.White;
        }

        public object[] ConvertBack(
            object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Turns values[0] into display text. With one value, only Translator is used. A
    /// SessionResources second value translates the key directly and returns the key when it has no
    /// entry. A string second value is taken as a parameter name and drives a chain of fallbacks.
    /// Three or more values, or a null first value, give null.
    /// </summary>
    public class TranslationConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length == 0)
            {
                return null;
            }

            string translation;
            string key;
            // Non-string keys, such as numbers or enum values, are looked up by their ToString
            // text.
            if (!(values[0] is string))
            {
                key = values[0]?.ToString();
            }
            else
            {
                key = values[0] as string;
            }
            if (key == null)
                return null;

            switch (values.Length)
            {
                case 1:
                    return Translator.gettextTranslate(key, false);

                case 2:

                    if (values[1] is SessionResources)
                    {
                        if (!(values[1] as SessionResources).Translate(key, null, out translation))
                        {
                            return key;//Meaning the SessionResources didn't have a match in its dictionary and we therefore return the original key.
                        }

                        return translation;
                    }
                    //
                    // This is for some special cases where a translation of the param name is wanted.
                    // A Property is almost always named <paramName>_<value> to actually display its value.
                    // We therefore check for this name first.
                    //
                    else if (values[1] is string)
                    {
                        string paramName = values[1] as string;
                        // Each fallback treats a result equal to the looked-up string as not
                        // found. For parameter "Mode" and key "a:b", it tries "Mode_a_b", then
                        // "Modea:b", then "a:b", and last the session's response values for
                        // "Mode". The colon is replaced only in the first form.
                        string paramKeyValue = paramName + "_" + key.Replace(':', '_');

                        translation = Translator.gettextTranslate(paramKeyValue, false);
                        if (translation == paramKeyValue)
                        {
                            //
                            // The name wasn't found with a trailing value, lets return the translation of only the parameter name.
                            //
                            translation = Translator.gettextTranslate(paramName + key, false);
                        }

                        if (translation == paramName + key)
                        {
                            //
                            // the param name wasn't found, lets try with only the value.
                            //
                            translation = Translator.gettextTranslate(key, false);
                        }

                        // The session is asked only when the Translator lookups left the key
                        // unchanged; the ref argument lets it replace the key with its own result.
                        if (translation == key)
                        {
                            // We want to search in the current session.
                            SessionResources.Get().TranslateResponseValue(paramName, key, false, ref translation);
                        }

                        return translation;
                    }

                    return null;
                default:
                    return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

    }
}
