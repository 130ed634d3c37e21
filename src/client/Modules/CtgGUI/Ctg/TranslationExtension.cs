/*
 * A XAML markup extension that, when the markup is evaluated, returns Translator.gettextTranslate
 * applied to its Text property, with false as the second argument.
 */
using System;
using System.Windows.Markup;
using SapsCommonResources;

namespace CtgGUI
{
    public class Translation : MarkupExtension
    {
        public Translation() { }
        public override object ProvideValue(IServiceProvider provider)
        {
            return Translator.gettextTranslate(text, false);
        }

        string text;
        public string Text
        {
            get { return text; }
            set { text = value; }
        }
    }
}
