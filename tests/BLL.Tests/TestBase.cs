/*
 * Shared helpers for the test classes, which all derive from TestBase. Rows are seeded through
 * ConfigDAL and counted through PlatformDAL, each with a short-lived context. DTOs from Var, Fn
 * and NewSystem carry platform "mt5" and author "user". xUnit builds one instance per test, so
 * each test gets its own temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using MT5.Model;
using Newtonsoft.Json;
using ProgramMain;
using UxDto;
using Xunit;

// The tests share the database files and the program's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLL.Tests
{
    /// <summary>
    /// Helpers for the tests: fresh names, a temp folder, seeding and counting rows. After each
    /// test the culture is "en" again, no system is selected and the temp folder is gone.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// Null until Tmp is first read; Dispose deletes the folder only when one was made.
        /// </summary>
        private string m_tmp;

        protected static string NL { get { return Environment.NewLine; } }

        protected static string G() { return Guid.NewGuid().ToString(); }

        /// <summary>
        /// The first eight hex characters of a new guid, used as a name suffix.
        /// </summary>
        protected static string Short() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

        protected static string[] Sorted(params string[] items)
        {
            // Ordinal order sorts capitals before lower case and does not depend on the culture,
            // so both sides of a comparison are sorted the same way.
            return items.OrderBy(i => i, StringComparer.Ordinal).ToArray();
        }

        protected string Tmp
        {
            get
            {
                if (m_tmp == null)
                    Directory.CreateDirectory(m_tmp = Path.Combine(Path.GetTempPath(), "bll-tests-" + Short()));
                return m_tmp;
            }
        }

        /// <summary>
        /// Missing folders are created first, so a name such as "src/sub/a.txt" writes into a
        /// subfolder of Tmp.
        /// </summary>
        protected string WriteFile(string name, string text)
        {
            string path = Path.Combine(Tmp, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected string WriteJson(object value)
        {
            // A random file name keeps successive writes within one test apart.
            return WriteFile(Short() + ".json", JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Writes the rows into the config database in one save and returns them to the caller.
        /// </summary>
        protected static T[] Seed<T>(params T[] rows) where T : class
        {
            using (var dal = new ConfigDAL<T>())
            {
                dal.Table.AddRange(rows);
                dal.SaveChanges();
            }
            return rows;
        }

        /// <summary>
        /// Counts matching rows in the platform database; taking an Expression lets the filter run
        /// as part of the query.
        /// </summary>
        protected static int Count<T>(Expression<Func<T, bool>> where) where T : class
        {
            using (var dal = new PlatformDAL<T>())
                return dal.Table.Count(where);
        }

        /// <summary>A stored new system, as the shell makes one.</summary>
        protected static uxDtoFunction NewSystem(string name)
        {
            // ReturnType is set to void before the system is saved.
            uxDtoFunction s = Utils.NewSystem(name);
            s.ReturnType = "void";
            Utils.Save(s);
            return s;
        }

        /// <summary>
        /// The defaults make a plain int variable with an empty value; Fn passes "parameter" as
        /// varType.
        /// </summary>
        protected static uxDtoVariable Var(uxDtoElement sys, string name, string dataType = "int", string value = "", string varType = "variable", string type = "variable")
        {
            return new uxDtoVariable
            {
                ElementGuid = G(), Name = name, Type = type, VarType = varType, DataType = dataType, Value = value,
                SystemGuid = sys?.ElementGuid, SystemName = sys?.Name, Platform = "mt5", Author = "user",
            };
        }

        /// <summary>A user function of the system; parameters are written "type name".</summary>
        protected static uxDtoFunction Fn(uxDtoElement sys, string name, params string[] parameters)
        {
            var f = new uxDtoFunction
            {
                ElementGuid = G(), Name = name, Type = "function", FunctionTypeType = "function-mql", ReturnType = "void",
                SystemGuid = sys?.ElementGuid, SystemName = sys?.Name, Platform = "mt5", Author = "user",
            };
            foreach (string p in parameters)
            {
                // The text before the space is the data type and the text after it the name; an
                // entry without a space throws on Split(' ')[1].
                uxDtoVariable v = Var(sys, p.Split(' ')[1], p.Split(' ')[0], "", "parameter");
                v.FunctionParameterGuid = f.ElementGuid;
                // Display orders count up from 1 in the order the parameters are given.
                v.DisplayOrder = f.Parameters.Count + 1;
                f.Parameters.Add(v);
            }
            return f;
        }

        public virtual void Dispose()
        {
            Program.Culture = "en";
            Globals.Active.SelectedSystem = null;
            if (m_tmp != null)
                Directory.Delete(m_tmp, true);
        }
    }
}
