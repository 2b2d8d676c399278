/*
 * Overwrites ExecutablePath under HKCU Software\FentaZa\EltaVik with the running executable,
 * falling back to the first command-line argument.
 */
using Microsoft.Win32;

namespace EltaVik.Config;

public static class ExecutableRegistrar
{
    public static void EnsureRegistered()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\FentaZa\EltaVik");
        key.SetValue("ExecutablePath", Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0]);
    }
}
