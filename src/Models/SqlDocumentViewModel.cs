/*
 * Holds an observable SQL editor document whose displayed title gets a trailing " *" once the text
 * changes. Setting Text marks the document dirty, and changes to Title or IsDirty also report
 * DisplayTitle as changed. Nothing here clears IsDirty; it only changes back when it is set from
 * outside.
 */
using PostgreSqlStudio.ViewModels;

namespace PostgreSqlStudio.Models;

public sealed class SqlDocumentViewModel : ObservableObject
{
    private string _title;
    private string _text;
    private bool _isDirty;
    private string? _filePath;

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// The fields are assigned directly, so the initial text does not mark the document dirty.
    /// </summary>
    public SqlDocumentViewModel(string title, string text = "")
    {
        _title = title;
        _text = text;
    }

    public string Title
    {
        get => _title;
        set
        {
            if (SetProperty(ref _title, value))
            {
                OnPropertyChanged(nameof(DisplayTitle));
            }
        }
    }

    public string Text
    {
        get => _text;
        set
        {
            // Only a real change to the text, as reported by SetProperty, marks the document
            // dirty.
            if (SetProperty(ref _text, value))
            {
                IsDirty = true;
            }
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        set
        {
            if (SetProperty(ref _isDirty, value))
            {
                OnPropertyChanged(nameof(DisplayTitle));
            }
        }
    }

    public string? FilePath
    {
        get => _filePath;
        set => SetProperty(ref _filePath, value);
    }

    /// <summary>
    /// For example, a document titled "Query 1" with unsaved edits shows "Query 1 *".
    /// </summary>
    public string DisplayTitle => IsDirty ? $"{Title} *" : Title;
}
