/*
 * Holds the code-behind for the options view and the WPF value converters its bindings use.
 * EnumToImageConverter turns a value into a frozen bitmap, read from an embedded resource or else
 * from a file. StringConverter and VisibilityConverter map bool or number values to an item of a
 * parameter list or to a Visibility. The four ScrollViewer converters report whether an offset
 * leaves room to scroll in one direction, and each exposes a ScrollCommand that hands a
 * ScrollViewer to AutoScrollManager. ManikinTranslationConverter replaces a recognised manikin
 * name with its translated presentation text.
 */
using CtgGUI.Ctg;
using Lleap.Ui.Base.Bases.UserControls;
using Lleap.Ui.Base.Tools;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CtgGUI
{
    /// <summary>
    /// Interaction logic for CtgOptionsView.xaml
    /// </summary>
    public partial class CtgOptionsView : LleapBaseSpecialIotUserControl
    {
        public CtgOptionsView()
        {
            InitializeComponent();
        }
    }

    public class EnumToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // The file name is the value's text plus .png, and enum values are prefixed with
                // their type name and an underscore, so a value Low of an enum named Level looks
                // for Level_Low.png.
                var name = value.ToString() + ".png";

                if (value is Enum)
                    name = value.GetType().Name + "_" + name;

                // Embedded resources under the CtgGUI.Resources prefix in this assembly are
                // searched first; a file of the same name, resolved against the current directory,
                // is tried only when no resource matches.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CtgGUI.Resources." + name);

                if (stream == null && System.IO.File.Exists(name))
                    stream = System.IO.File.OpenRead(name);

                // When no image is found the converter returns null, so the bound image shows
                // nothing and the binding does not fail.
                if (stream == null)
                    return null;

                // The image is decoded with System.Drawing and written back out as PNG into a
                // memory stream, so any format System.Drawing can read reaches WPF as PNG.
                using (stream)
                using (var bitmap = System.Drawing.Image.FromStream(stream) as System.Drawing.Bitmap)
                using (var memory = new System.IO.MemoryStream())
                {
                    bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);

                    // The memory stream must be rewound after Save, or BitmapImage would start
                    // reading at its end and get no data.
                    memory.Position = 0;

                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad makes EndInit read the whole stream at once, which is needed because
                    // the using blocks dispose every stream as soon as the method returns.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = memory;
                    image.EndInit();
                    // Freezing makes the bitmap read-only, so it can be used from threads other
                    // than the one that created it.
                    image.Freeze();

                    return image;
                }
            }
            else
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // UnsetValue tells the binding engine there is nothing to write back, so a two-way
            // binding leaves its source untouched.
            return DependencyProperty.UnsetValue;
        }
    }

    public class StringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter parameter is a list of choices separated by commas or semicolons, and
            // the bound value picks one of them by position.
            var values = (parameter as string).Split(',', ';');

            if (values.Length == 0)
                return null;

            int index = 0;

            // true selects the first choice and false the second; uint and int values are used
            // directly as the index, and any other type keeps index 0.
            if(value is bool)
            {
                if ((bool)value)
                    index = 0;
                else
                    index = 1;
            }
            else if(value is uint)
            {
                index = (int)(uint)value;
            }
            else if (value is int)
            {
                index = (int)value;
            }

            // Out-of-range indexes are clamped instead of rejected: with the parameter "On;Off", a
            // value of 5 gives "Off" and a value of -3 gives "On".
            if (index >= values.Length)
                index = values.Length - 1;

            if (index < 0)
                index = 0;

            return values[index];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter is matched case-insensitively: a "negated" prefix inverts the result
            // and a "hidden" suffix uses Hidden instead of Collapsed, so "NegatedHidden" does
            // both.
            bool negated = false;
            bool hidden = false;

            if(parameter is string)
            {
                var str = parameter as string;

                if(str.ToLower().StartsWith("negated"))
                    negated = true;

                if (str.ToLower().EndsWith("hidden"))
                    hidden = true;
            }

            bool? visible = null;

            // Only bool and uint values are understood, and a uint counts as visible when it is
            // non-zero.
            if(value is bool)
            {
                visible = (bool)value;
            }

            if(value is uint)
            {
                visible = (uint)value != 0;
            }
            
            if(visible != null)
            {
                // The element is hidden whenever the truth value equals the negation flag: true
                // with no prefix shows, true with "negated" hides, and false with "negated" shows.
                if (visible == negated)
                    return hidden ? Visibility.Hidden : Visibility.Collapsed;

                return Visibility.Visible;
            }

            // Any other value type returns UnsetValue, so the binding falls back to its fallback
            // or default value.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class ScrollViewerCanScrollUpConverter : IValueConverter
    {
        /// <summary>
        /// Created in the constructor around Scroll; its command parameter is expected to be the
        /// ScrollViewer to move.
        /// </summary>
        public RelayCommand ScrollCommand { get; set; }

        public ScrollViewerCanScrollUpConverter()
        {
            ScrollCommand = new RelayCommand(Scroll);
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be a boxed double; the result is true once it is more than
            // 0.001 away from zero, so tiny rounding leftovers at the start do not count as
            // scrollable.
            return Math.Abs((double)value) > 0.001;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected static void Scroll(object o)
        {
            var scrollView = o as ScrollViewer;
            // Parameters that are not a ScrollViewer are ignored; otherwise AutoScrollManager gets
            // a vector of ten viewport heights upward (negative y) and 0.2 as its last argument.
            if (scrollView != null)
            {
                SimulationSetupAssistant.Behaviours.AutoScrollManager.AddAutoScroll(scrollView, new Point(0, -scrollView.ViewportHeight * 10), 0.2);
            }
        }
    }

    public class ScrollViewerCanScrollDownConverter : IMultiValueConverter
    {
        public RelayCommand ScrollCommand { get; set; }

        public ScrollViewerCanScrollDownConverter()
        {
            ScrollCommand = new RelayCommand(Scroll);
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Expects three doubles in this order: the current offset, eHeight and vHeight; any
            // other type in these slots makes the casts throw.
            double yOff = (double)values[0];
            double eHeight = (double)values[1];
            double vHeight = (double)values[2];

            // The largest reachable offset is eHeight minus vHeight, floored at zero when the
            // content fits; with eHeight 500 and vHeight 200 it is 300, so an offset of 250
            // returns true while 299.9995 returns false, being within 0.001 of the end.
            var offSet = Math.Max(0, (eHeight - vHeight));

            return yOff < (offSet - 0.001);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected static void Scroll(object o)
        {
            var scrollView = o as ScrollViewer;
            if (scrollView != null)
            {
                // Same as scrolling up, but the vector points down with a positive y of ten
                // viewport heights.
                SimulationSetupAssistant.Behaviours.AutoScrollManager.AddAutoScroll(scrollView, new Point(0, scrollView.ViewportHeight * 10), 0.2);
            }
        }
    }

    public class ScrollViewerCanScrollLeftConverter : IValueConverter
    {
        public RelayCommand ScrollCommand { get; set; }

        public ScrollViewerCanScrollLeftConverter()
        {
            ScrollCommand = new RelayCommand(Scroll);
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Horizontal counterpart of the upward check: true once the bound double is more than
            // 0.001 away from zero.
            return Math.Abs((double)value) > 0.001;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected static void Scroll(object o)
        {
            var scrollView = o as ScrollViewer;
            if (scrollView != null)
            {
                // Passes a vector of ten viewport widths to the left; parameters that are not a
                // ScrollViewer are ignored.
                SimulationSetupAssistant.Behaviours.AutoScrollManager.AddAutoScroll(scrollView, new Point(-scrollView.ViewportWidth * 10, 0), 0.2);
            }
        }
    }

    public class ScrollViewerCanScrollRightConverter : IMultiValueConverter
    {
        public RelayCommand ScrollCommand { get; set; }

        public ScrollViewerCanScrollRightConverter()
        {
            ScrollCommand = new RelayCommand(Scroll);
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double xOff = (double)values[0];
            double eWidth = (double)values[1];
            double vWidth = (double)values[2];

            // Same limit as the downward check, computed from widths: with eWidth and vWidth both
            // 800 the limit is 0, so any offset of zero or more returns false.
            var offSet = Math.Max(0, (eWidth - vWidth));

            return xOff < (offSet - 0.001);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected static void Scroll(object o)
        {
            var scrollView = o as ScrollViewer;
            if (scrollView != null)
            {
                // Passes a vector of ten viewport widths to the right.
                SimulationSetupAssistant.Behaviours.AutoScrollManager.AddAutoScroll(scrollView, new Point(scrollView.ViewportWidth * 10, 0), 0.2);
            }
        }
    }

    public class ManikinTranslationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // UNKNOWN marks no match; the value's text is compared case-insensitively with the
            // invariant-culture presentation names of three manikin enum members and with two
            // literal aliases.
            var mannequin = Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.UNKNOWN;
            if (value.ToString().Equals(UnifiedTools.FileLocationManager.TranslatePresentationEnumWithInvariantCulture("ManikinNameEnum", Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.NEWBORN_CTG.ToString()), StringComparison.InvariantCultureIgnoreCase) ||
                value.ToString().Equals("Task-Trainer", StringComparison.InvariantCultureIgnoreCase))
            {
                mannequin = Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.NEWBORN_CTG;
            }
            if (value.ToString().Equals(UnifiedTools.FileLocationManager.TranslatePresentationEnumWithInvariantCulture("ManikinNameEnum", Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.NEWBORN_SOUNDS.ToString()), StringComparison.InvariantCultureIgnoreCase))
            {
                mannequin = Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.NEWBORN_SOUNDS;
            }
            // The checks do not exclude each other, so when a text matches several of them the
            // last matching check wins; "Sounds Trainer" maps to NEWBORN_SINGLE, not to
            // NEWBORN_SOUNDS.
            if (value.ToString().Equals(UnifiedTools.FileLocationManager.TranslatePresentationEnumWithInvariantCulture("ManikinNameEnum", Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.NEWBORN_SINGLE.ToString()), StringComparison.InvariantCultureIgnoreCase) ||
                value.ToString().Equals("Sounds Trainer", StringComparison.InvariantCultureIgnoreCase))
            {
                mannequin = Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.NEWBORN_SINGLE;
            }
            // A recognised name is replaced by the session's translated text for the key
            // "ManikinNameEnum_" plus the member name; an unrecognised value is returned
            // unchanged.
            if (mannequin != Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum.UNKNOWN)
            {
                string ret;
                SapsCommonResources.SessionResources.Get().TranslatePresentation("ManikinNameEnum_" + mannequin.ToString(), out ret);
                return ret;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }//class
}
