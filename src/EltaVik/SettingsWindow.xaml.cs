/*
 * Modal dialog that loads the stored settings and startup registration into its controls. On Save
 * it checks the thumbnail ID, applies the registration, writes the settings back and sets debug
 * mode before closing with a true result.
 */
using System.Windows;
using EltaVik.Config;
using EltaVik.Diagnostics;

namespace EltaVik;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        var s = ConnectionSettingsLoader.Load() ?? new ConnectionSettings();

        ChkStartOnLogon.IsChecked = StartupRegistrar.IsRegistered();
        ChkDebugMode.IsChecked    = s.DebugMode;
        TxtThumbnailPropertyDefId.Text = s.InventorThumbnailPropertyDefId?.ToString() ?? string.Empty;
        // SelectedValue is matched against each item's Tag; a null or unknown value leaves nothing
        // selected.
        CboThumbnailTarget.SelectedValue = s.InventorThumbnailTarget;
        // Falls back to the first item, LinkedDefinition.
        if (CboThumbnailTarget.SelectedIndex < 0) CboThumbnailTarget.SelectedIndex = 0;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Blank text stores null and clears the ID.
        int? thumbnailPropertyDefId = null;
        if (!string.IsNullOrWhiteSpace(TxtThumbnailPropertyDefId.Text))
        {
            // " 12 " passes after trimming; "0", "-3" and "abc" fail, show the error and keep the
            // dialog open with nothing saved.
            if (!int.TryParse(TxtThumbnailPropertyDefId.Text.Trim(), out int parsedThumbnailPropertyDefId)
                || parsedThumbnailPropertyDefId <= 0)
            {
                TxtError.Text       = "The Thumbnail PropertyDefinition ID must be a positive whole number.";
                TxtError.Visibility = Visibility.Visible;
                return;
            }

            thumbnailPropertyDefId = parsedThumbnailPropertyDefId;
        }

        if (ChkStartOnLogon.IsChecked == true)
            StartupRegistrar.EnsureRegistered();
        else
            StartupRegistrar.Unregister();

        // Reloads the stored settings so fields this dialog does not edit are kept.
        var s = ConnectionSettingsLoader.Load() ?? new ConnectionSettings();
        s.DebugMode = ChkDebugMode.IsChecked == true;
        s.InventorThumbnailPropertyDefId = thumbnailPropertyDefId;
        s.InventorThumbnailTarget = CboThumbnailTarget.SelectedValue?.ToString()
                                    ?? "LinkedDefinition";
        ConnectionSettingsLoader.Save(s);
        // Applies debug mode now, not only at the next start.
        ConnectLogger.IsDebugMode = s.DebugMode;

        // A true result tells MainWindow to re-sync its menu checks.
        DialogResult = true;
        Close();
    }
}
