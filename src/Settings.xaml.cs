/*
 * A settings panel that fills its controls from ApiKeyStore and SettingsStore on construction.
 * After a Yes confirmation on Save, it writes every value back. It then raises one event per value
 * so listeners can apply the change.
 */
using System.Windows;
using System.Windows.Controls;

namespace elnetia;

public partial class Settings : UserControl
{
    public event Action<string>? ApiKeySaved;
    public event Action<string>? NdpUrlSaved;
    public event Action<bool>? ShowTimeSliderChanged;
    public event Action<bool>? ShowModeButtonsChanged;

    public Settings()
    {
        InitializeComponent();
        ApiKeyBox.Text = ApiKeyStore.Load();
        NdpUrlBox.Text = SettingsStore.LoadNdpUrl();
        ShowTimeSliderCheck.IsChecked = SettingsStore.LoadShowTimeSlider();
        ShowModeButtonsCheck.IsChecked = SettingsStore.LoadShowModeButtons();
    }

    // Saves ALL settings on one explicit Save click, after confirmation.
    private void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult result = MessageBox.Show(
            "Are you sure you want to save?",
            "Confirm Save",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes, including closing the dialog, leaves every setting unsaved.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        string key = ApiKeyBox.Text?.Trim() ?? "";
        ApiKeyStore.Save(key);
        StatusText.Text = "Saved.";
        ApiKeySaved?.Invoke(key);

        string url = NdpUrlBox.Text?.Trim() ?? "";
        SettingsStore.SaveNdpUrl(url);
        // Reading back after saving picks up the store's fallback. A blank box becomes
        // DefaultNdpUrl, both in the box and in the NdpUrlSaved argument.
        string savedUrl = SettingsStore.LoadNdpUrl();
        NdpUrlBox.Text = savedUrl;   // reflect the normalized value (fallback if blank)
        NdpUrlSaved?.Invoke(savedUrl);

        // An indeterminate (null) check state counts as false.
        bool time = ShowTimeSliderCheck.IsChecked == true;
        SettingsStore.SaveShowTimeSlider(time);
        ShowTimeSliderChanged?.Invoke(time);

        bool buttons = ShowModeButtonsCheck.IsChecked == true;
        SettingsStore.SaveShowModeButtons(buttons);
        ShowModeButtonsChanged?.Invoke(buttons);
    }
}
