using System.Buffers;using System.Collections.ObjectModel;using System.Data;using System.Data.Common;using System.Diagnostics;using System.Globalization;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using Npgsql;using PostgreSqlStudio.Models;
namespace PostgreSqlStudio.Services;
public enum TableSqlScriptKind{Select,Insert,Update,Delete,Drop}
