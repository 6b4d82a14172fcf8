/*
 * Sets every WPF element's default language to the current culture, so bindings format numbers and
 * dates locally instead of in en-US.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace PostgreSqlStudio;

public partial class App : Application
{
    static App()
    {
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
    }
}
