/*
 * Keeps an AvalonEdit TextEditor's text and an attached string property in sync in both
 * directions, so the editor's text can be data-bound. Property changes write into the editor, and
 * editor edits write back into the property.
 */
using System.Windows;
using ICSharpCode.AvalonEdit;namespace PostgreSqlStudio.Behaviors;
public static class TextEditorBinding
{
 public static readonly DependencyProperty BoundTextProperty=DependencyProperty.RegisterAttached("BoundText",typeof(string),typeof(TextEditorBinding),new FrameworkPropertyMetadata(string.Empty,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,OnBoundTextChanged));
 /// <summary>
 /// Private flag that is true only while an editor edit is being copied into BoundText, so the
 /// resulting callback does not write that text back.
 /// </summary>
 static readonly DependencyProperty IsUpdatingProperty=DependencyProperty.RegisterAttached("IsUpdating",typeof(bool),typeof(TextEditorBinding));
 public static string GetBoundText(DependencyObject element)=>(string)element.GetValue(BoundTextProperty);
 public static void SetBoundText(DependencyObject element,string value)=>element.SetValue(BoundTextProperty,value);
 static bool GetIsUpdating(DependencyObject element)=>(bool)element.GetValue(IsUpdatingProperty);
 static void SetIsUpdating(DependencyObject element,bool value)=>element.SetValue(IsUpdatingProperty,value);
 static void OnBoundTextChanged(DependencyObject dependencyObject,DependencyPropertyChangedEventArgs eventArgs)
 {
  if(dependencyObject is not TextEditor editor)return;
  // Removing before adding leaves exactly one subscription, however often the property changes.
  editor.TextChanged-=Editor_TextChanged;
  // A null value is treated as empty, and matching text is not reassigned.
  if(!GetIsUpdating(editor)&&editor.Text!=(eventArgs.NewValue as string??string.Empty))editor.Text=eventArgs.NewValue as string??string.Empty;
  editor.TextChanged+=Editor_TextChanged;
 }
 static void Editor_TextChanged(object? sender,EventArgs eventArgs)
 {
  if(sender is not TextEditor editor)return;
  // The change callback runs inside SetBoundText, so the flag is still true when it checks.
  SetIsUpdating(editor,true);SetBoundText(editor,editor.Text);SetIsUpdating(editor,false);
 }
}
