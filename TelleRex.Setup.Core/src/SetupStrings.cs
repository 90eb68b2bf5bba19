/*
 * Turns a requested language into one of three fixed codes and supplies the setup and uninstall
 * labels, messages and format strings in that language. The constructor settles the code once.
 * Each text property then passes its three translations to Pick, which returns the one matching
 * that code, so a property is recomputed on every read but never changes for an instance. Format
 * properties carry composite-format placeholders for string.Format to fill, and LoreTips returns a
 * per-language array of tips.
 */
namespace TelleRex.Setup.Core;

/// <summary>
/// The object cannot change after construction because its only state is LanguageCode, so one
/// instance can serve every screen that needs the same language.
/// </summary>
public sealed class SetupStrings
{
    /// <summary>
    /// Only ever "ar", "es" or "en", set once in the constructor; IsArabic, IsSpanish and Pick
    /// compare against these exact lowercase values.
    /// </summary>
    public string LanguageCode { get; }
    public bool IsArabic => LanguageCode == "ar";
    public bool IsSpanish => LanguageCode == "es";

    /// <summary>
    /// Matching is ordinal and case-insensitive but covers the whole string: "AR" gives "ar", while
    /// "ar-EG", "fr" or a null language all fall through to "en", since string.Equals returns false
    /// when one argument is null.
    /// </summary>
    public SetupStrings(string language)
    {
        if (string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase)) LanguageCode = "ar";
        else if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) LanguageCode = "es";
        else LanguageCode = "en";
    }

    /// <summary>
    /// The default arm is what serves English, so a new code added in the constructor without its
    /// own arm here would silently get English text. All three arguments are evaluated on every
    /// call, which costs nothing because they are literals.
    /// </summary>
    private string Pick(string en, string ar, string es) => LanguageCode switch
    {
        "ar" => ar,
        "es" => es,
        _ => en
    };

    public string WindowTitle => Pick(
        "TelleRex — Classic Edition Setup",
        "تثبيت TelleRex — الإصدار الكلاسيكي",
        "Instalador de TelleRex — Edición Clásica");

    /// <summary>
    /// Same text in every language, so it bypasses Pick.
    /// </summary>
    public string BrandHeadline => "TELLEREX";
    public string BrandSubheadline => Pick("CLASSIC EDITION", "الإصدار الكلاسيكي الأصيل", "EDICIÓN CLÁSICA");
    public string WelcomeTagline => Pick(
        "Prepare to enter the realm — complete offline game client with automatic launcher updates.",
        "استعد لدخول ساحة المعركة — كل ملفات اللعبة مضمّنة جاهزة للتشغيل الفوري بدون تحميل إضافي.",
        "Prepárate para entrar al reino — cliente completo con actualizaciones automáticas del launcher.");

    public string SoundOnLabel => Pick("SFX On", "صوت", "SFX");
    public string SoundOffLabel => Pick("Muted", "مكتوم", "Silencio");
    public string InstallFolderLabel => Pick("Install Location (No Admin Required)", "مجلد التثبيت (بدون الحاجة لصلاحيات مسؤول)", "Carpeta de instalación (sin administrador)");
    public string BrowseButton => Pick("Browse...", "تغيير...", "Explorar...");
    /// <summary>
    /// {0:F1} renders the value with one decimal, so 12.345 becomes 12.3. The 3.0 GB figure is
    /// literal text here and in InsufficientSpaceError, in all three languages, so changing the
    /// requirement means editing six strings.
    /// </summary>
    public string FreeSpaceFormat => Pick("Available space: {0:F1} GB (3.0 GB required)", "المساحة المتاحة: {0:F1} جيجابايت (المطلوب 3.0 جيجابايت)", "Espacio disponible: {0:F1} GB (se requieren 3.0 GB)");
    public string InsufficientSpaceError => Pick("Not enough free disk space. Please choose a drive with at least 3.0 GB free.", "المساحة المتاحة غير كافية. يرجى اختيار قرص يحتوي على 3.0 جيجابايت على الأقل.", "Espacio insuficiente. Elige un disco con al menos 3.0 GB libres.");

    public string DisplayModeLabel => Pick("Display Mode", "وضع العرض", "Modo de pantalla");
    public string FullscreenOption => Pick("Fullscreen (Recommended)", "ملء الشاشة (موصى به)", "Pantalla completa (Recomendado)");
    public string WindowedOption => Pick("Windowed Mode", "وضع النافذة", "Modo ventana");

    public string GraphicsModeLabel => Pick("Graphics Engine", "تسريع الرسوميات", "Motor gráfico");
    public string ModernGraphicsOption => Pick("Modern Win10/11 (Recommended)", "حديث لويندوز 10/11 (موصى به)", "Moderno Win10/11 (Recomendado)");
    public string LegacyGraphicsOption => Pick("Legacy GPU", "كرت شاشة قديم", "GPU Clásica");

    public string ShortcutsLabel => Pick("Shortcuts", "الاختصارات", "Accesos directos");
    public string DesktopShortcutLabel => Pick("Desktop Shortcut", "اختصار على سطح المكتب", "Acceso directo en el escritorio");
    public string StartMenuShortcutLabel => Pick("Start Menu Shortcuts", "اختصارات قائمة ابدأ", "Accesos en el Menú Inicio");

    public string InstallButton => Pick("INSTALL TELLEREX", "تثبيت TELLEREX", "INSTALAR TELLEREX");
    public string CancelButton => Pick("Cancel", "إلغاء", "Cancelar");
    public string CloseButton => Pick("Close", "إغلاق", "Cerrar");

    public string VerifyingStage => Pick("Verifying installer integrity...", "جاري التحقق من سلامة ملف التثبيت...", "Verificando integridad del instalador...");
    public string ExtractingStage => Pick("Extracting game realm files...", "جاري فك ضغط وتثبيت ملفات اللعبة...", "Extrayendo archivos del reino...");
    public string ConfiguringStage => Pick("Configuring display, graphics & shortcuts...", "جاري إعداد الرسوميات والاختصارات...", "Configurando pantalla, gráficos y accesos...");
    /// <summary>
    /// Three placeholders hold the files done, the total files and a rate. N0 adds group separators
    /// with no decimals, so 1234 becomes 1,234 under an English culture, and F1 keeps one decimal.
    /// Each translation must use only indices 0 to 2, since string.Format throws FormatException
    /// for an index beyond the supplied arguments.
    /// </summary>
    public string FilesProgressFormat => Pick("{0:N0} / {1:N0} files • {2:F1} MB/s", "{0:N0} / {1:N0} ملف • {2:F1} ميجابايت/ث", "{0:N0} / {1:N0} archivos • {2:F1} MB/s");

    public string CompleteHeadline => Pick("Installation Complete!", "تم التثبيت بنجاح!", "¡Instalación completada!");
    public string CompleteBody => Pick(
        "TelleRex is ready on your PC. Click Play Now to launch the game and enter Twin City.",
        "لعبة TelleRex جاهزة الآن على جهازك. اضغط العب الآن لفتح المشغّل والدخول إلى السيرفر.",
        "TelleRex está listo en tu PC. Pulsa Jugar ahora para abrir el launcher y entrar a Twin City.");

    public string LaunchCheckbox => Pick("Launch TelleRex now", "تشغيل TelleRex الآن", "Iniciar TelleRex ahora");
    public string PlayNowButton => Pick("PLAY NOW", "العب الآن", "JUGAR AHORA");

    public string TruncatedTitle => Pick("Incomplete Download Detected", "ملف التثبيت غير مكتمل", "Descarga incompleta detectada");
    /// <summary>
    /// {0:F1} takes a size already expressed in megabytes; the string itself does no unit
    /// conversion.
    /// </summary>
    public string TruncatedBody => Pick(
        "Your TelleRex-Setup.exe download appears incomplete (current file size: {0:F1} MB). Please re-download the full installer from tellerex.example.",
        "يبدو أن تحميل ملف TelleRex-Setup.exe انقطع قبل اكتماله (حجم الملف الحالي: {0:F1} ميجابايت). يرجى إعادة تحميل ملف التثبيت بالكامل من tellerex.example.",
        "Tu descarga de TelleRex-Setup.exe parece incompleta (tamaño actual: {0:F1} MB). Vuelve a descargar el instalador desde tellerex.example.");

    public string CorruptedTitle => Pick("Installer File Corrupted", "ملف التثبيت تالف", "Archivo de instalación dañado");
    public string CorruptedBody => Pick(
        "Integrity verification failed for this installer package. Please re-download TelleRex-Setup.exe from tellerex.example.",
        "فشل التحقق من سلامة البيانات داخل ملف التثبيت. يرجى إعادة تحميل TelleRex-Setup.exe من tellerex.example.",
        "Falló la verificación de integridad del instalador. Vuelve a descargar TelleRex-Setup.exe desde tellerex.example.");

    public string CancelledTitle => Pick("Installation Cancelled", "تم إلغاء التثبيت", "Instalación cancelada");
    public string CancelledBody => Pick(
        "Installation was cancelled and temporary files were cleaned up safely. You may close setup or install again anytime.",
        "تم إلغاء عملية التثبيت وتنظيف الملفات المؤقتة بأمان. يمكنك إغلاق النافذة أو بدء التثبيت مجدداً في أي وقت.",
        "La instalación fue cancelada y los archivos temporales se limpiaron de forma segura.");

    /// <summary>
    /// Only a title is defined here, with no accompanying body property.
    /// </summary>
    public string ErrorGenericTitle => Pick("Installation Failed", "تعذّر إكمال التثبيت", "Error de instalación");

    public string UninstallHeadline => Pick("Uninstall TelleRex", "إزالة تثبيت TelleRex", "Desinstalar TelleRex");
    public string UninstallConfirmBody => Pick(
        "Are you sure you want to remove TelleRex and its shortcuts from this PC?",
        "هل أنت متأكد من رغبتك في إزالة لعبة TelleRex واختصاراتها من هذا الجهاز؟",
        "¿Seguro que deseas eliminar TelleRex y sus accesos directos de este PC?");
    public string UninstallButton => Pick("UNINSTALL", "إزالة التثبيت", "DESINSTALAR");
    public string UninstallingStage => Pick("Removing game files and shortcuts...", "جاري إزالة ملفات اللعبة والاختصارات...", "Eliminando archivos del juego y accesos...");
    public string UninstallDoneHeadline => Pick("TelleRex Removed", "تمت إزالة التثبيت بنجاح", "TelleRex eliminado");
    public string UninstallDoneBody => Pick(
        "All TelleRex files, shortcuts, and registry entries have been cleanly removed.",
        "تمت إزالة جميع ملفات اللعبة واختصاراتها بنجاح.",
        "Todos los archivos, accesos directos y entradas de registro de TelleRex fueron eliminados.");

    /// <summary>
    /// Builds a new array on every read, so one copy can be reordered or modified without affecting
    /// later reads. Each language holds three tips, and the default arm again covers English, so a
    /// new language needs an arm here as well as in Pick and the constructor.
    /// </summary>
    public string[] LoreTips => LanguageCode switch
    {
        "ar" => new[]
        {
            "نصيحة: يمكنك التبديل بين ملء الشاشة والنافذة في أي وقت من داخل المشغّل.",
            "حرب النقابات الأسبوعية تُقام كل جمعة — جهّز نقابتك للسيطرة على العمود!",
            "حساب واحد يعمل على الموقع وكلاينت الكمبيوتر وتطبيق الموبايل."
        },
        "es" => new[]
        {
            "Consejo: Puedes cambiar entre Pantalla completa, Ventana o Gráficos desde el Launcher.",
            "¡La Guerra de Gremios se desata cada viernes — reúne a tu gremio en Twin City!",
            "Una sola cuenta funciona en la Web, el Cliente PC y la App Móvil."
        },
        _ => new[]
        {
            "Tip: You can switch Fullscreen/Windowed or Graphics Mode anytime inside the Launcher.",
            "Guild War erupts every Friday — rally your guild to claim the Pole in Twin City!",
            "One single account works seamlessly across Web, PC Client, and Mobile."
        }
    };
}
