namespace EltaVik;

public static class AppVersion
{
    /// <summary>The program's version as major.minor.build, e.g. "1.0.0".</summary>
    public static string Display =>
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
