/*
 * Manages PostgreSQL roles and their privileges for one connection profile through the database
 * service. ReloadAsync loads roles and privileges in parallel and fills both grids and the role
 * picker, with the window disabled meanwhile. Selecting a grid row copies that role into the
 * editor fields, and NewRole_Click clears them for a new entry. Create and Save both run through
 * SaveRoleCoreAsync, and every change reloads afterwards. Changes are refused when the profile is
 * read-only.
 */
using System.Windows;
using System.Windows.Controls;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.Dialogs;
public partial class RoleManagementDialog:Window
{
 readonly ConnectionProfile _profile;
 readonly PostgreSqlDatabaseService _service;
 /// <summary>
 /// Set by grid selection and cleared by NewRole_Click; SaveRole_Click and DeleteRole_Click do
 /// nothing useful without it.
 /// </summary>
 RoleInfo? _selectedRole;
 public RoleManagementDialog(ConnectionProfile profile,PostgreSqlDatabaseService service){InitializeComponent();_profile=profile;_service=service;Owner=Application.Current.MainWindow;ObjectTypeCombo.ItemsSource=new[]{"TABLE","SEQUENCE","SCHEMA","DATABASE"};ObjectTypeCombo.SelectedIndex=0;}
 async void Window_Loaded(object sender,RoutedEventArgs e)=>await ReloadAsync();
 async Task ReloadAsync()
 {
  try
  {
   // Disabling sits inside the try so the finally always re-enables the window, even when loading
   // fails.
   IsEnabled=false;
   var rolesTask=_service.LoadRolesAsync(_profile);
   var privilegesTask=_service.LoadPrivilegesAsync(_profile);
   // Both loads run at the same time; if either fails, WhenAll throws and the catch shows one
   // error.
   await Task.WhenAll(rolesTask,privilegesTask);
   // Awaiting an already completed task only unwraps its result here.
   var roles=await rolesTask;
   // The same role list feeds both the grid and the privilege role picker.
   RolesGrid.ItemsSource=roles;PrivilegeRoleCombo.ItemsSource=roles;PrivilegesGrid.ItemsSource=await privilegesTask;
  }
  catch(Exception ex){MessageDialog.ShowError("Rollen und Rechte konnten nicht geladen werden",ex.Message,ex.ToString());}
  finally{IsEnabled=true;}
 }
 void RolesGrid_SelectionChanged(object sender,SelectionChangedEventArgs e)
 {
  // A null selection, such as after NewRole_Click clears it, leaves the editor untouched.
  _selectedRole=RolesGrid.SelectedItem as RoleInfo; if(_selectedRole is null)return;
  // The name is locked for an existing role, so SaveRole_Click alters the role it shows. The
  // password box is emptied because a stored password is never loaded back.
  RoleNameText.Text=_selectedRole.Name;RoleNameText.IsReadOnly=true;RolePasswordBox.Password=string.Empty;LoginCheck.IsChecked=_selectedRole.CanLogin;CreateDbCheck.IsChecked=_selectedRole.CanCreateDatabase;CreateRoleCheck.IsChecked=_selectedRole.CanCreateRole;SuperuserCheck.IsChecked=_selectedRole.IsSuperuser;
 }
 void NewRole_Click(object sender,RoutedEventArgs e){_selectedRole=null;RolesGrid.SelectedItem=null;RoleNameText.IsReadOnly=false;RoleNameText.Text=string.Empty;RolePasswordBox.Password=string.Empty;LoginCheck.IsChecked=true;CreateDbCheck.IsChecked=false;CreateRoleCheck.IsChecked=false;SuperuserCheck.IsChecked=false;RoleNameText.Focus();}
 async void CreateRole_Click(object sender,RoutedEventArgs e)
 {
  if(string.IsNullOrWhiteSpace(RoleNameText.Text)){MessageDialog.ShowWarning("Rollenname fehlt","Geben Sie einen Namen für die neue Rolle ein.");return;}
  await SaveRoleCoreAsync(true);
 }
 async void SaveRole_Click(object sender,RoutedEventArgs e)
 {
  if(_selectedRole is null){MessageDialog.ShowWarning("Keine Rolle ausgewählt","Wählen Sie zuerst eine vorhandene Rolle aus.");return;}
  await SaveRoleCoreAsync(false);
 }
 /// <summary>
 /// create picks between creating and altering; the name, the four flags and the password text are
 /// passed as the form shows them.
 /// </summary>
 async Task SaveRoleCoreAsync(bool create)
 {
  if(_profile.ReadOnly){MessageDialog.ShowWarning("Änderung nicht möglich","Das Verbindungsprofil ist auf Nur-Lesen eingestellt.");return;}
  // Confirmation is asked only when the superuser box is ticked; declining aborts without saving.
  if(SuperuserCheck.IsChecked==true && !MessageDialog.Confirm("Superuser-Recht vergeben?","Superuser umgehen sämtliche Berechtigungsprüfungen in PostgreSQL. Vergeben Sie dieses Recht nur gezielt."))return;
  try
  {
   await _service.CreateOrAlterRoleAsync(_profile,RoleNameText.Text,create,LoginCheck.IsChecked==true,CreateDbCheck.IsChecked==true,CreateRoleCheck.IsChecked==true,SuperuserCheck.IsChecked==true,RolePasswordBox.Password);
   MessageDialog.ShowSuccess(create?"Rolle angelegt":"Rolle geändert","Die Rolle „"+RoleNameText.Text+"“ wurde gespeichert.");await ReloadAsync();
  }
  catch(Exception ex){MessageDialog.ShowError("Rolle konnte nicht gespeichert werden",ex.Message,ex.ToString());}
 }
 async void DeleteRole_Click(object sender,RoutedEventArgs e)
 {
  if(_selectedRole is null)return;
  if(_profile.ReadOnly){MessageDialog.ShowWarning("Änderung nicht möglich","Das Verbindungsprofil ist auf Nur-Lesen eingestellt.");return;}
  if(!MessageDialog.Confirm("Rolle löschen?","Die Rolle „"+_selectedRole.Name+"“ wird dauerhaft entfernt."))return;
  // After the reload the editor is reset, since the deleted role no longer exists.
  try{await _service.DropRoleAsync(_profile,_selectedRole.Name);await ReloadAsync();NewRole_Click(sender,e);}
  catch(Exception ex){MessageDialog.ShowError("Rolle konnte nicht gelöscht werden",ex.Message,ex.ToString());}
 }
 async void Grant_Click(object sender,RoutedEventArgs e)=>await ChangePrivilegeAsync(true);
 async void Revoke_Click(object sender,RoutedEventArgs e)=>await ChangePrivilegeAsync(false);
 async Task ChangePrivilegeAsync(bool grant)
 {
  // All three inputs must be present: a string role value, an object type, and a non-blank object
  // name.
  if(PrivilegeRoleCombo.SelectedValue is not string role||ObjectTypeCombo.SelectedItem is not string objectType||string.IsNullOrWhiteSpace(ObjectNameText.Text)){MessageDialog.ShowWarning("Angaben fehlen","Rolle, Objekttyp und Objektname sind erforderlich.");return;}
  if(_profile.ReadOnly){MessageDialog.ShowWarning("Änderung nicht möglich","Das Verbindungsprofil ist auf Nur-Lesen eingestellt.");return;}
  var action=grant?"vergeben":"entziehen";
  // The confirmation text shows the privileges, object type, object name and role.
  if(!MessageDialog.Confirm("Berechtigung "+action+"?",PrivilegesText.Text+" auf "+objectType+" "+ObjectNameText.Text+" für "+role))return;
  try{await _service.GrantOrRevokePrivilegeAsync(_profile,role,objectType,ObjectNameText.Text,PrivilegesText.Text,grant);await ReloadAsync();}
  catch(Exception ex){MessageDialog.ShowError("Berechtigung konnte nicht geändert werden",ex.Message,ex.ToString());}
 }
}
