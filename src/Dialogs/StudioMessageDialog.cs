/*
 * Message kinds, button sets and results for studio message dialogs.
 */
namespace PostgreSqlStudio.Dialogs;
public enum StudioMessageKind{Information,Success,Warning,Error,Question}
public enum StudioMessageButtons{Ok,YesNo,YesNoCancel}
public enum StudioMessageResult{None,Ok,Yes,No,Cancel}
