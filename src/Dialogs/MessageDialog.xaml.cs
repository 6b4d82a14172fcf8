/*
 * Each static entry point builds a modal window, sets its icon, colours and buttons from the
 * message kind and button set, and blocks in ShowDialog until the user closes it. The button
 * handlers store the chosen answer in _result, and Show reads it back after the window closes.
 * Detail and recommendation sections appear only when text is supplied, and each can be copied to
 * the clipboard.
 */
using System.Windows;
using System.Windows.Media;

namespace PostgreSqlStudio.Dialogs;

public partial class MessageDialog : Window
{
    /// <summary>
    /// Starts as Ok, so closing the window without pressing a button returns Ok, and Confirm then
    /// reports false.
    /// </summary>
    private StudioMessageResult _result = StudioMessageResult.Ok;

    private MessageDialog(
        string heading,
        string message,
        StudioMessageKind kind,
        StudioMessageButtons buttons,
        string? details,
        string? recommendation)
    {
        InitializeComponent();
        HeadingText.Text = heading;
        MessageText.Text = message;
        // Sets the icon and colours first, then the buttons, which may relabel OkButton and show
        // NoButton and CancelButton.
        ConfigureKind(kind);
        ConfigureButtons(buttons);

        // Blank or whitespace-only text counts as absent, so the recommendation expander is only
        // made visible for real content.
        if (!string.IsNullOrWhiteSpace(recommendation))
        {
            RecommendationText.Text = recommendation;
            RecommendationExpander.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrWhiteSpace(details))
        {
            DetailsText.Text = details;
            DetailsExpander.Visibility = Visibility.Visible;
        }
        // Picks the first active window of the application as owner, falls back to the main
        // window, and stays null when there is no running Application.
        Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? Application.Current?.MainWindow;
    }
    public static void ShowInformation(string heading, string message, string? details = null)
        => Show(heading, message, StudioMessageKind.Information, StudioMessageButtons.Ok, details);

    public static void ShowSuccess(string heading, string message)
        => Show(heading, message, StudioMessageKind.Success, StudioMessageButtons.Ok);

    public static void ShowWarning(string heading, string message, string? details = null)
        => Show(heading, message, StudioMessageKind.Warning, StudioMessageButtons.Ok, details);

    public static void ShowError(string heading, string message, string? details = null, string? recommendation = null)
        => Show(heading, message, StudioMessageKind.Error, StudioMessageButtons.Ok, details, recommendation);

    /// <summary>
    /// Returns true only for Yes; No, or closing the window, yields false.
    /// </summary>
    public static bool Confirm(string heading, string message, string? details = null)
        => Show(heading, message, StudioMessageKind.Question, StudioMessageButtons.YesNo, details) == StudioMessageResult.Yes;

    /// <summary>
    /// Blocks until the modal window closes and then returns whatever the last button handler
    /// stored.
    /// </summary>
    public static StudioMessageResult Show(
        string heading,
        string message,
        StudioMessageKind kind,
        StudioMessageButtons buttons,
        string? details = null,
        string? recommendation = null)
    {
        var dialog = new MessageDialog(heading, message, kind, buttons, details, recommendation);
        dialog.ShowDialog();
        return dialog._result;
    }

    private void ConfigureButtons(StudioMessageButtons buttons)
    {
        // For both Yes/No variants the OK button becomes the Yes button, and Ok_Click tells the
        // two meanings apart by whether NoButton is visible.
        if (buttons is StudioMessageButtons.YesNo or StudioMessageButtons.YesNoCancel)
        {
            OkButton.Content = "Ja";
            NoButton.Visibility = Visibility.Visible;
        }
        if (buttons == StudioMessageButtons.YesNoCancel)
            CancelButton.Visibility = Visibility.Visible;
    }

    private void ConfigureKind(StudioMessageKind kind)
    {
        // Information and any other value fall through to the default tuple.
        var (icon, color, background) = kind switch
        {
            StudioMessageKind.Success => ("✓", "#16825D", "#E3F4ED"),
            StudioMessageKind.Warning => ("!", "#B36B00", "#FFF2D9"),
            StudioMessageKind.Error => ("×", "#B42335", "#FBE8EB"),
            StudioMessageKind.Question => ("?", "#345AA8", "#E8EEFA"),
            _ => ("i", "#0786A1", "#E5F5F8")
        };
        IconText.Text = icon;
        // One brush is shared by the icon glyph and the accent bar, so both always get the same
        // colour.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        IconText.Foreground = brush;
        AccentBar.Background = brush;
        IconCircle.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(background));
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // NoButton is visible only for YesNo and YesNoCancel, so the same button reports Yes there
        // and Ok otherwise.
        _result = NoButton.Visibility == Visibility.Visible ? StudioMessageResult.Yes : StudioMessageResult.Ok;
        // Assigning DialogResult closes the modal window and lets ShowDialog in Show return.
        DialogResult = true;
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        _result = StudioMessageResult.No;
        DialogResult = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _result = StudioMessageResult.Cancel;
        DialogResult = false;
    }

    private void CopyDetails_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(DetailsText.Text);
    private void CopyRecommendation_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(RecommendationText.Text);
}
