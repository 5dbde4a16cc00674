using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Windows.Properties;
using System.Globalization;
using System.Threading;


namespace FennoNo.SmartJobManager.Windows.Control;

/// <inheritdoc />
public class LanguageController : ILanguageController
{
    /// <summary>
    /// Captured before the first change of culture and never refreshed, so it holds the Windows
    /// setting.
    /// </summary>
    private static CultureInfo _originalCultureInfo;

    /// <summary>
    /// Determines original language selected in the Windows settings.
    /// </summary>
    private static CultureInfo originalCultureInfo => _originalCultureInfo ??= CultureInfo.CurrentUICulture;

    /// <inheritdoc />
    public void ChangeCulture()
    {
        ChangeCulture(originalCultureInfo);
    }



    /// <inheritdoc />
    public void ChangeCulture(string lang)
    {
        // GetCultureInfo throws CultureNotFoundException for an unknown name, so nothing is
        // changed then.
        ChangeCulture(CultureInfo.GetCultureInfo(lang));
    }





    /// <summary>
    /// Changes all UI elements and Thread selected culture information.
    /// </summary>
    /// <param name="selectCulture"></param>
    public static void ChangeCulture(CultureInfo selectCulture)
    {
        _originalCultureInfo ??= CultureInfo.CurrentUICulture;
        // Resources.Culture steers resource lookups on any thread; the Default* pair covers
        // threads that never set their own culture.
        Resources.Culture = selectCulture;
        Thread.CurrentThread.CurrentCulture = selectCulture;
        Thread.CurrentThread.CurrentUICulture = selectCulture;
        CultureInfo.DefaultThreadCurrentCulture = selectCulture;
        CultureInfo.DefaultThreadCurrentUICulture = selectCulture;
    }

    /// <inheritdoc />
    public string GetTranslation(string key)
    {
        // Returns null when the key has no entry.
        return Resources.ResourceManager.GetString(key);
    }
}
