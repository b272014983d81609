namespace GarbeVan;

/// <summary>Сведения о программе для отчёта и заголовков.</summary>
public static class AppInfo
{
    /// <summary>Версия сборки в два числа, например «1.0».</summary>
    public static string Version => typeof(AppInfo).Assembly.GetName().Version!.ToString(2);
}
