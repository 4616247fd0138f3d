/*
 * Checks the settings and API-key stores: defaults when nothing is saved, read-back after saving,
 * trimming of surrounding whitespace, and a blank URL falling back to the default.
 */
namespace elnetia.Tests;

public class StoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with both files deleted from
    /// the temporary data folder.
    /// </summary>
    public StoreTests()
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestSetup.DataHome, "Elnetia")).FullName;
        File.Delete(Path.Combine(folder, "settings.txt"));
        File.Delete(Path.Combine(folder, "apiKey.txt"));
    }

    [Fact]
    public void DefaultsWhenNothingIsSaved()
    {
        Assert.Equal(SettingsStore.DefaultNdpUrl, SettingsStore.LoadNdpUrl());
        Assert.True(SettingsStore.LoadShowTimeSlider());
        Assert.True(SettingsStore.LoadShowModeButtons());
        Assert.True(SettingsStore.LoadZoomSyncEnabled());
        Assert.True(SettingsStore.LoadOverlaysEnabled());
        Assert.Equal("", ApiKeyStore.Load());
    }

    [Fact]
    public void SavedValuesAreReadBack()
    {
        SettingsStore.SaveNdpUrl("  https://ndp.test/viewer/  ");
        SettingsStore.SaveShowTimeSlider(false);
        SettingsStore.SaveZoomSyncEnabled(false);
        SettingsStore.SaveOverlaysEnabled(true);
        ApiKeyStore.Save("  secret-key \n");

        Assert.Equal("https://ndp.test/viewer/", SettingsStore.LoadNdpUrl());
        Assert.False(SettingsStore.LoadShowTimeSlider());
        // A setting that was never saved keeps its default.
        Assert.True(SettingsStore.LoadShowModeButtons());
        Assert.False(SettingsStore.LoadZoomSyncEnabled());
        Assert.True(SettingsStore.LoadOverlaysEnabled());
        Assert.Equal("secret-key", ApiKeyStore.Load());
    }

    [Fact]
    public void BlankNdpUrlFallsBackToDefault()
    {
        SettingsStore.SaveNdpUrl("https://ndp.test/viewer/");
        // Saving a blank URL overrides the earlier one and reads back as the default.
        SettingsStore.SaveNdpUrl("   ");
        Assert.Equal(SettingsStore.DefaultNdpUrl, SettingsStore.LoadNdpUrl());
    }
}
