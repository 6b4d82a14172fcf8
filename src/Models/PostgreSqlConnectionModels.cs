/*
 * Enums labelling a connection's environment and the kinds of objects a database tree can hold.
 */
namespace PostgreSqlStudio.Models;
public enum DatabaseEnvironment{Unknown,Entwicklung,Test,Produktion}
public enum DatabaseObjectKind{Server,Folder,Database,Schema,Table,PartitionedTable,View,MaterializedView,Sequence,Function,Procedure,Column,PrimaryKey,ForeignKey,UniqueConstraint,CheckConstraint,Index,Trigger,Role}
