/*
 * An API-key and model dialog. The constructor fills the password and model boxes and localizes
 * the visual tree for the current language. Save copies the trimmed values back, and the caller
 * reads ApiKey and ModelName after a true result.
 */
#nullable enable
using System.Windows;

namespace NorviLin.UI.Windows;

public partial class OpenAiSettingsWindow : Window
{
    public string ApiKey { get; private set; } = string.Empty;
    public string ModelName { get; private set; } = "gpt-5-mini";

    public OpenAiSettingsWindow(string? apiKey, string? modelName)
    {
        InitializeComponent();

        ApiKey = apiKey ?? string.Empty;
        // A blank or null model name falls back to the built-in default. The key is kept as given,
        // without trimming.
        ModelName = string.IsNullOrWhiteSpace(modelName) ? "gpt-5-mini" : modelName.Trim();

        ApiKeyPasswordBox.Password = ApiKey;
        ModelTextBox.Text = ModelName;
        NorviLin.Core.Services.Ui.UiLocalizationService.ApplyToVisualTree(this, NorviLin.Core.Services.Ui.UiLocalizationService.GetLanguage());
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        ApiKey = (ApiKeyPasswordBox.Password ?? string.Empty).Trim();
        // Saving applies the same fallback, so ModelName is never blank after a save.
        ModelName = string.IsNullOrWhiteSpace(ModelTextBox.Text) ? "gpt-5-mini" : ModelTextBox.Text.Trim();
        // Setting DialogResult closes the dialog. Cancel leaves the properties at their
        // constructor values.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnWindowHeaderMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is pressed, so the header drags the window
        // only during an active press.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}
