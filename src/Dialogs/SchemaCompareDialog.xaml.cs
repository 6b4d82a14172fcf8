/*
 * Compares the database structure of one connection profile with another profile and lists each
 * object as equal, different, or present on one side only. Both structure snapshots load in
 * parallel and are keyed by object type plus key. Their merged keys are then classified and added
 * to a collection bound to the grid. Selecting a row shows the two definitions side by side.
 */
using System.Windows;
using System.Windows.Controls;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;
using System.Collections.ObjectModel;

namespace PostgreSqlStudio.Dialogs;
public partial class SchemaCompareDialog:Window
{
 /// <summary>
 /// The collection is bound once in the constructor and cleared and refilled on each comparison, so
 /// the grid follows it.
 /// </summary>
 readonly ConnectionProfile _source;readonly PostgreSqlDatabaseService _service;readonly ObservableCollection<StructureDifference> _differences=new();
 public SchemaCompareDialog(ConnectionProfile source,IEnumerable<ConnectionProfile> profiles,PostgreSqlDatabaseService service)
 {
  InitializeComponent();
  // The source is excluded by Id. If no other profile exists, nothing is selected and
  // Compare_Click shows a warning.
  _source=source;_service=service;Owner=Application.Current.MainWindow;SourceText.Text=source.DisplayName;TargetCombo.ItemsSource=profiles.Where(profile=>profile.Id!=source.Id).ToList();TargetCombo.SelectedIndex=0;DifferencesGrid.ItemsSource=_differences;
 }
 async void Compare_Click(object sender,RoutedEventArgs e)
 {
  if(TargetCombo.SelectedItem is not ConnectionProfile target){MessageDialog.ShowWarning("Vergleichsprofil fehlt","Wählen Sie ein zweites Verbindungsprofil aus.");return;}
  try
  {
   IsEnabled=false;var leftTask=_service.LoadStructureSnapshotAsync(_source);var rightTask=_service.LoadStructureSnapshotAsync(target);await Task.WhenAll(leftTask,rightTask);
   // The NUL separator keeps type and key apart in the combined string. A duplicate combined key
   // makes ToDictionary throw, which ends in the error dialog.
   var left=(await leftTask).ToDictionary(item=>item.ObjectType+"\0"+item.Key,StringComparer.Ordinal);
   var right=(await rightTask).ToDictionary(item=>item.ObjectType+"\0"+item.Key,StringComparer.Ordinal);
   // Keys are merged case-sensitively but sorted case-insensitively, so "Orders" and "orders" stay
   // two rows next to each other.
   var keys=left.Keys.Concat(right.Keys).Distinct(StringComparer.Ordinal).OrderBy(key=>key,StringComparer.CurrentCultureIgnoreCase);
   _differences.Clear();int total=0,changed=0;
   foreach(var key in keys)
   {
    total++;left.TryGetValue(key,out var leftItem);right.TryGetValue(key,out var rightItem);
    // A key only on the target gives "Nur Ziel". Definitions differing only in letter case give
    // "Unterschiedlich" because the check is ordinal.
    var state=leftItem is null?"Nur Ziel":rightItem is null?"Nur Quelle":string.Equals(leftItem.Definition,rightItem.Definition,StringComparison.Ordinal)?"Gleich":"Unterschiedlich";
    if(state!="Gleich")changed++;
    // Counting happens before this filter, so the summary covers all objects even when equal ones
    // are hidden.
    if(OnlyDifferencesCheck.IsChecked==true&&state=="Gleich")continue;
    // At least one side is non-null, because every key came from one of the two dictionaries.
    var reference=leftItem??rightItem!;_differences.Add(new(reference.ObjectType,reference.Key,state,leftItem?.Definition??string.Empty,rightItem?.Definition??string.Empty));
   }
   SummaryText.Text=changed.ToString("N0")+" Unterschiede · "+total.ToString("N0")+" Objekte";
  }
  catch(Exception ex){MessageDialog.ShowError("Strukturvergleich fehlgeschlagen",ex.Message,ex.ToString());}
  finally{IsEnabled=true;}
 }
 void DifferencesGrid_SelectionChanged(object sender,SelectionChangedEventArgs e){if(DifferencesGrid.SelectedItem is not StructureDifference item)return;LeftDefinitionText.Text=item.LeftDefinition;RightDefinitionText.Text=item.RightDefinition;}
}
