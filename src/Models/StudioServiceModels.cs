using System.ComponentModel;using System.Runtime.CompilerServices;
namespace PostgreSqlStudio.Models;
