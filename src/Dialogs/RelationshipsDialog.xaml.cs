/*
 * Loads all foreign-key relationships of the profile's database, lists them in a grid and draws
 * them as a diagram. Each distinct table becomes a box on a canvas grid of seven rows per column.
 * Each relationship becomes a line between the centres of its two boxes. A placeholder text
 * replaces the diagram when there are no relationships. The canvas is sized to fit the grid so
 * that it can scroll.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.Dialogs;

public partial class RelationshipsDialog : Window
{
    private readonly ConnectionProfile _profile;
    private readonly PostgreSqlDatabaseService _service;

    public RelationshipsDialog(ConnectionProfile profile, PostgreSqlDatabaseService service)
    {
        InitializeComponent();
        _profile = profile;
        _service = service;
        Owner = Application.Current.MainWindow;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            IsEnabled = false;
            var relationships = await _service.LoadRelationshipsAsync(_profile);
            RelationsGrid.ItemsSource = relationships;
            // DrawDiagram clears the canvas first, so calling it again replaces the previous
            // drawing.
            DrawDiagram(relationships);
            SummaryText.Text = $"{relationships.Count:N0} Fremdschlüsselbeziehungen";
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("Beziehungen konnten nicht geladen werden", ex.Message, ex.ToString());
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void DrawDiagram(IReadOnlyList<TableRelationship> relationships)
    {
        DiagramCanvas.Children.Clear();
        // Names are made distinct by exact ordinal match and then sorted case-insensitively, and
        // this order fixes each table's grid slot.
        var tables = relationships.SelectMany(relation => new[] { relation.FromQualifiedName, relation.ToQualifiedName })
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // With no relationships there are no tables, so only the message is drawn at position
        // 40,40 on a fixed 720 by 300 canvas.
        if (tables.Count == 0)
        {
            DiagramCanvas.Width = 720;
            DiagramCanvas.Height = 300;
            DiagramCanvas.Children.Add(new TextBlock
            {
                Text = "In der aktiven Datenbank wurden keine Fremdschlüsselbeziehungen gefunden.",
                FontSize = 16,
                Foreground = Brushes.SlateGray
            });
            Canvas.SetLeft(DiagramCanvas.Children[0], 40);
            Canvas.SetTop(DiagramCanvas.Children[0], 40);
            return;
        }

        var points = new Dictionary<string, Point>(StringComparer.Ordinal);
        // The layout fills columns top to bottom, seven rows each; for example, index 9 gives
        // column 1, row 2, at point (365, 265).
        for (var index = 0; index < tables.Count; index++)
        {
            var column = index / 7;
            var row = index % 7;
            points[tables[index]] = new Point(40 + column * 325, 35 + row * 115);
        }

        // Lines are added before the boxes, so the later boxes are drawn on top and cover the line
        // ends.
        foreach (var relation in relationships)
        {
            var from = points[relation.FromQualifiedName];
            var to = points[relation.ToQualifiedName];
            // The offsets 105 and 35 are half of the 210 by 70 box, so each line runs from centre
            // to centre; a self-reference gives a zero-length line.
            var line = new Line
            {
                X1 = from.X + 105,
                Y1 = from.Y + 35,
                X2 = to.X + 105,
                Y2 = to.Y + 35,
                Stroke = new SolidColorBrush(Color.FromRgb(8, 166, 200)),
                StrokeThickness = 2,
                ToolTip = $"{relation.ConstraintName}: {relation.FromColumns} → {relation.ToColumns}"
            };
            DiagramCanvas.Children.Add(line);
        }

        foreach (var table in tables)
        {
            // Counts each relationship with the table at either end; a self-referencing
            // relationship matches once.
            var related = relationships.Where(relation => relation.FromQualifiedName == table || relation.ToQualifiedName == table).ToList();
            var box = new Border
            {
                Width = 210,
                Height = 70,
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(23, 59, 99)),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(10),
                Effect = new DropShadowEffect { BlurRadius = 5, Opacity = .18, ShadowDepth = 1 }
            };
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = table,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(23, 59, 99))
            });
            content.Children.Add(new TextBlock
            {
                Text = $"{related.Count:N0} Beziehung(en)",
                FontSize = 11,
                Foreground = Brushes.SlateGray,
                Margin = new Thickness(0, 5, 0, 0)
            });
            box.Child = content;
            Canvas.SetLeft(box, points[table].X);
            Canvas.SetTop(box, points[table].Y);
            DiagramCanvas.Children.Add(box);
        }

        // For example, 10 tables give 2 columns, a width of max(760, 730) = 760 and a height of
        // max(500, 70 + 7 × 115) = 875.
        var columns = (int)Math.Ceiling(tables.Count / 7.0);
        DiagramCanvas.Width = Math.Max(760, 80 + columns * 325);
        DiagramCanvas.Height = Math.Max(500, 70 + Math.Min(7, tables.Count) * 115);
    }
}
