// Stand-in for AvalonEdit's TextEditor: a multi-line TextBox with the members PostgreSQL Studio calls.
// It does not render line numbers or colour text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

public class TextEditor : TextBox
{
    public TextEditor()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        TextWrapping = TextWrapping.NoWrap;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    public bool ShowLineNumbers { get; set; }

    // Like AvalonEdit, setting the whole text starts a new undo history.
    public new string Text
    {
        get => base.Text;
        set
        {
            base.Text = value;
            IsUndoEnabled = false;
            IsUndoEnabled = true;
        }
    }

    public TextEditorOptions Options { get; } = new();

    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None && Options.ConvertTabsToSpaces && !IsReadOnly)
        {
            SelectedText = new string(' ', Options.IndentationSize);
            CaretIndex = SelectionStart + SelectionLength;
            SelectionLength = 0;
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }
}

public class TextEditorOptions
{
    /// <summary>
    /// Stored only; this stub never turns URLs into links, whereas AvalonEdit makes them clickable
    /// when this is true.
    /// </summary>
    public bool EnableHyperlinks { get; set; } = true;

    public bool ConvertTabsToSpaces { get; set; }

    public int IndentationSize { get; set; } = 4;
}
