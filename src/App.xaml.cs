using System.Windows;

namespace PostgreSqlStudio;

public partial class App : Application
{
}
