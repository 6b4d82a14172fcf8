/*
 * Is one node in a database object tree; a kind value determines its glyph and the IsRelation and
 * IsTable checks. Only IsExpanded and IsSelected raise change notifications. The other settable
 * metadata properties are plain, so changes to them after binding are not reported. Child nodes
 * are kept in an observable collection that cannot be replaced.
 */
using System.Collections.ObjectModel;
using PostgreSqlStudio.ViewModels;

namespace PostgreSqlStudio.Models;

public sealed class DatabaseObjectNode : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;

    public DatabaseObjectNode(string name, DatabaseObjectKind kind, string? details = null)
    {
        Name = name;
        Kind = kind;
        // A null details value becomes an empty string, so Details is never null after
        // construction.
        Details = details ?? string.Empty;
    }

    public string Name { get; }

    public DatabaseObjectKind Kind { get; }

    public long? ObjectId { get; set; }

    public string? DatabaseName { get; set; }

    public string? SchemaName { get; set; }

    public string? ObjectName { get; set; }

    public string? DataType { get; set; }

    public bool IsNullable { get; set; }

    public bool IsGenerated { get; set; }

    public bool IsPrimaryKey { get; set; }

    public string Details { get; set; }

    public string SqlPreview { get; set; } = string.Empty;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Covers tables and views of both kinds, while IsTable covers only the two table kinds.
    /// </summary>
    public bool IsRelation => Kind is DatabaseObjectKind.Table or DatabaseObjectKind.PartitionedTable or DatabaseObjectKind.View or DatabaseObjectKind.MaterializedView;

    public bool IsTable => Kind is DatabaseObjectKind.Table or DatabaseObjectKind.PartitionedTable;

    /// <summary>
    /// ForeignKey and UniqueConstraint share a glyph, and any kind not listed falls back to "▸".
    /// </summary>
    public string Glyph => Kind switch
    {
        DatabaseObjectKind.Server => "◈",
        DatabaseObjectKind.Database => "◉",
        DatabaseObjectKind.Schema => "▱",
        DatabaseObjectKind.Table or DatabaseObjectKind.PartitionedTable => "▦",
        DatabaseObjectKind.View or DatabaseObjectKind.MaterializedView => "▤",
        DatabaseObjectKind.Column => "│",
        DatabaseObjectKind.PrimaryKey => "◆",
        DatabaseObjectKind.ForeignKey => "◇",
        DatabaseObjectKind.UniqueConstraint => "◇",
        DatabaseObjectKind.CheckConstraint => "✓",
        DatabaseObjectKind.Index => "≡",
        DatabaseObjectKind.Trigger => "⚡",
        DatabaseObjectKind.Sequence => "№",
        DatabaseObjectKind.Function or DatabaseObjectKind.Procedure => "ƒ",
        DatabaseObjectKind.Role => "●",
        _ => "▸"
    };

    public ObservableCollection<DatabaseObjectNode> Children { get; } = [];
}
