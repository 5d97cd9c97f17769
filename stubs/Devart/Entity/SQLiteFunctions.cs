// Stand-in for the SQL functions Devart dotConnect for SQLite adds to its connections:
// System.Data.SQLite.EF6 writes CHARINDEX and REVERSE for String.Contains, IndexOf and EndsWith,
// which SQLite itself lacks.
using System;
using System.Data.SQLite;

namespace Devart.Data.SQLite.Entity
{
    /// <summary>
    /// Registers the functions once for every SQLite connection of the process.
    /// </summary>
    internal static class SQLiteFunctions
    {
        public static void Register()
        {
            SQLiteFunction.RegisterFunction(typeof(CharIndex));
            SQLiteFunction.RegisterFunction(typeof(Reverse));
        }

        /// <summary>
        /// CHARINDEX(search, text): the 1-based position of search in text, 0 when absent.
        /// </summary>
        [SQLiteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class CharIndex : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull || args[1] is DBNull)
                    return DBNull.Value;
                return args[1].ToString().IndexOf(args[0].ToString(), StringComparison.Ordinal) + 1;
            }
        }

        /// <summary>
        /// REVERSE(text): the text backwards.
        /// </summary>
        [SQLiteFunction(Name = "REVERSE", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Reverse : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull)
                    return DBNull.Value;
                var chars = args[0].ToString().ToCharArray();
                Array.Reverse(chars);
                return new string(chars);
            }
        }
    }
}
