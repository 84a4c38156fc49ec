/*
 * Tests how the import entry points put functions, enumerations and system archives into the
 * platform database, and how the platform library and favorites appear in the tree views. Each
 * test builds DTOs with the TestBase helpers and writes them to the temp folder as JSON or zip
 * files. It feeds them to Utils.LoadJsonFile, LoadByFile or LoadEnumsFromFileSystem, then checks
 * the stored rows, the tree nodes and the program log. Names carry a random suffix from Short(),
 * so repeated runs against the shared database do not collide. Within a test the order of loads
 * matters, because each version check compares against what the load before it stored.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using MT5.Model;
using Newtonsoft.Json;
using ProgramMain;
using Shell.Classes.Tree;
using UxDto;
using Xunit;

namespace BLL.Tests
{
    /// <summary>Import of functions, enumerations, system archives and the platform library.</summary>
    public class ImportTests : TestBase
    {
        /// <summary>
        /// Builds a bare function DTO in the "Imports" system where only guid, name, version and
        /// comment vary; SystemGuid stays null, so by-name matches in the version tests happen
        /// inside that null system.
        /// </summary>
        private static uxDtoFunction Json(string guid, string name, string version, string comment)
        {
            return new uxDtoFunction { ElementGuid = guid, Name = name, Type = "function", Version = version, Comment = comment, SystemName = "Imports", Author = "user" };
        }

        /// <summary>
        /// Returns the whole program log, or an empty string while the file does not exist yet;
        /// callers note its length before an action and read only the text written after it.
        /// </summary>
        private static string Log()
        {
            return File.Exists(Program.LogFile) ? File.ReadAllText(Program.LogFile) : "";
        }

        /// <summary>
        /// A first load installs the function. A later load of the same name with a higher version
        /// overwrites it under the guid already stored. A lower version is refused with a log line
        /// and no exception.
        /// </summary>
        [Fact]
        public void LoadJsonFile_InstallsNewAndNewerFunctionsOnly()
        {
            string g = G(), name = "fnJson" + Short();
            // LoadJsonFile returns the DTO it installed, which is expected both in the store and
            // among the function nodes of the tree.
            uxDtoFunction first = Utils.LoadJsonFile(WriteJson(Json(g, name, "1", "v1")));
            Assert.Equal(g, first.ElementGuid);
            Assert.Equal("v1", Utils.GetSystem(g).Comment);
            Assert.Contains(TreeUtil.GetNodes("function"), n => n.ElementGuid == g);

            // A newer version under another guid is stored under the existing guid.
            string g2 = G();
            Assert.Equal(g, Utils.LoadJsonFile(WriteJson(Json(g2, name, "2.5", "v2"))).ElementGuid);
            // Version 2.5 beats the stored 1, and the incoming guid g2 never becomes a row of its
            // own.
            Assert.Equal(new[] { "2.5", "v2" }, new[] { Utils.GetSystem(g).Version, Utils.GetSystem(g).Comment });
            Assert.Null(Utils.GetSystem(g2));

            // The length taken here is the offset where the next load's log text begins, so only
            // that text is inspected.
            int length = Log().Length;
            // 1.5 is below the stored 2.5, so the load returns null and leaves version and comment
            // as they were.
            Assert.Null(Utils.LoadJsonFile(WriteJson(Json(G(), name, "1.5", "old"))));
            Assert.Equal(new[] { "2.5", "v2" }, new[] { Utils.GetSystem(g).Version, Utils.GetSystem(g).Comment });
            string log = Log().Substring(length);
            Assert.Contains("NOT Installing: " + name, log);
            Assert.DoesNotContain("Exception", log);
            // After three loads of the same name exactly one Function row exists for it, so the
            // upgrade replaced the row rather than adding one.
            using (var dal = new PlatformDAL<Function>())
                Assert.Equal(1, dal.Table.Count(f => f.Name == name));
        }

        /// <summary>
        /// Pins down when a load replaces a stored function. Equal versions are refused, a guid
        /// match wins over the name, and the second argument forces a lower version in. A name
        /// match counts only inside the same system.
        /// </summary>
        [Fact]
        public void LoadJsonFile_VersionRule()
        {
            string g = G(), name = "fnVer" + Short();
            Utils.LoadJsonFile(WriteJson(Json(g, name, "2", "a")));
            // Version "2" against a stored "2" is not newer, so null comes back and the comment
            // stays "a".
            Assert.Null(Utils.LoadJsonFile(WriteJson(Json(g, name, "2", "same"))));
            Assert.Equal("a", Utils.GetSystem(g).Comment);

            // Looked up by guid first, so a renamed function is still the one upgraded.
            Assert.Equal(g, Utils.LoadJsonFile(WriteJson(Json(g, name + "X", "3", "renamed"))).ElementGuid);
            Assert.Equal(name + "X", Utils.GetSystem(g).Name);

            // The true argument forces the install although 1 is below the stored 3; the new guid
            // does not match, so the renamed function under g is found by name and takes version 1
            // and comment "forced".
            Assert.NotNull(Utils.LoadJsonFile(WriteJson(Json(G(), name + "X", "1", "forced")), true));
            Assert.Equal(new[] { "1", "forced" }, new[] { Utils.GetSystem(g).Version, Utils.GetSystem(g).Comment });
            // By name, only a function of the same system is upgraded.
            uxDtoFunction other = Json(G(), name + "X", "9", "other system");
            other.SystemGuid = G();
            Assert.Equal(other.ElementGuid, Utils.LoadJsonFile(WriteJson(other)).ElementGuid);
            Assert.Equal("forced", Utils.GetSystem(g).Comment);

            // A parameter that an upgrade dropped may come back with a later file.
            uxDtoFunction p = Fn(null, "fnPar" + Short(), "int a", "int b", "int c");
            // The sequence is 2.0 with a, b and c, then 3.0 without c, then a forced 2.5 with c
            // again; the stored result has version 2.5 and all three parameters.
            p.Version = "2.0";
            Utils.LoadJsonFile(WriteJson(p));
            // c is kept aside so that the very same variable, guid included, is added back later.
            uxDtoVariable c = p.Parameters[2];
            p.Parameters.Remove(c);
            p.Version = "3.0";
            Utils.LoadJsonFile(WriteJson(p));
            p.Parameters.Add(c);
            p.Version = "2.5";
            Assert.NotNull(Utils.LoadJsonFile(WriteJson(p), true));
            uxDtoFunction stored = Utils.GetSystem(p.ElementGuid);
            // Parameter names are sorted because the stored order is not part of what is checked.
            Assert.Equal(new[] { "2.5", "a", "b", "c" }, new[] { stored.Version }.Concat(stored.Parameters.Select(x => x.Name).OrderBy(n => n)));
        }

        /// <summary>
        /// A .vts file is a zip of JSON entries; loading it returns the system from the
        /// system_&lt;name&gt;.json entry and makes it the selected system in both Program and
        /// Globals.Active.
        /// </summary>
        [Fact]
        public void LoadJsonFile_SystemArchiveBecomesTheActiveSystem()
        {
            string name = "Arch" + Short();
            uxDtoFunction sys = Utils.NewSystem(name);
            sys.ReturnType = "void";
            string zip = Path.Combine(Tmp, name + ".vts");
            using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            {
                // Writes one zip entry: a string goes in as it is and any other value as its JSON.
                void Add(string entry, object value)
                {
                    using (var w = new StreamWriter(archive.CreateEntry(entry).Open()))
                        w.Write(value as string ?? JsonConvert.SerializeObject(value));
                }
                // The manifest is plain text and not JSON.
                Add("manifest.txt", "archive of " + name);
                Add("variable_lots.json", Var(sys, "lots", "double", "0.1", "extern"));
                // The archive holds a variable of type "parameter", yet no variable named period
                // is expected in the system afterwards.
                Add("variable_p.json", Var(sys, "period", "int", "14", "parameter"));
                Add("element_logic.json", new uxDtoLogic(name, "Signal") { ElementGuid = G(), SystemGuid = sys.ElementGuid });
                Add("function_f.json", Fn(sys, "fnArch", "int a"));
                Add("system_" + name + ".json", sys);
            }

            // LoadJsonFile takes the zip by its path and returns the system DTO.
            uxDtoFunction loaded = Utils.LoadJsonFile(zip);
            Assert.Equal(sys.ElementGuid, loaded.ElementGuid);
            Assert.Equal(new[] { sys.ElementGuid, name, sys.ElementGuid }, new[] { Program.SelectedSystemGuid, Program.SelectedSystemName, Globals.Active.SelectedSystem.ElementGuid });
            // Once parameter rows are filtered out, only "lots" remains.
            Assert.Equal(new[] { "lots" }, Utils.GetVariables(sys.ElementGuid).Where(v => v.VarType != "parameter").Select(v => v.Name));
            Assert.Null(Utils.GetVariableByName("period", name));
            Assert.Contains(Utils.GetElements(sys.ElementGuid), e => e.Name == "Signal" && e.Type == "logic");
            Assert.Single(Utils.GetFunctions(sys.ElementGuid), f => f.Name == "fnArch" && f.Parameters.Count == 1);

            // An archive with no system entry loads no system.
            string bare = Path.Combine(Tmp, "bare.vts");
            // This archive holds only an empty manifest entry and no system entry.
            using (var archive = new ZipArchive(File.Create(bare), ZipArchiveMode.Create))
                archive.CreateEntry("manifest.txt");
            Assert.Null(Utils.LoadJsonFile(bare));
        }

        /// <summary>
        /// Asking for the tree view functions twice must not store the library twice. Each of the
        /// five built-in names is listed once, and five rows exist for the MT5 system.
        /// </summary>
        [Fact]
        public void PlatformLibrary_IsStoredOnceAndListedWithFavorites()
        {
            string s = Short();
            Utils.Save(new uxDtoFunction { ElementGuid = G(), Name = "fnUser" + s, Type = "function", Platform = "mt5", Author = "user" });
            // The list is taken from the second call, so storing the library on the first call
            // must not leave duplicates.
            Utils.GetTreeViewFunctions();
            var names = Utils.GetTreeViewFunctions().Select(f => f.Name).ToList();
            foreach (string n in new[] { "OnInit", "OnDeinit", "OnTick", "fnWriteComment", "iMA" })
                Assert.Equal(1, names.Count(x => x == n));
            // A user-authored mt5 function saved without a system is not part of this list.
            Assert.DoesNotContain("fnUser" + s, names);
            Assert.Equal(5, Count<Function>(f => f.SystemName == "MT5" && f.Author == "MetaQuotes"));

            // Favorites: the mt5 variables and logic of the "Favorites" system.
            uxDtoVariable fv = Var(null, "favVar" + s);
            fv.SystemName = "Favorites";
            var fl = new uxDtoLogic("Favorites", "favLogic" + s) { ElementGuid = G(), Platform = "mt5" };
            // Same Favorites system but platform mt4, so it is expected to stay out of the
            // favorites.
            var foreign = new uxDtoLogic("Favorites", "favMt4" + s) { ElementGuid = G(), Platform = "mt4" };
            Utils.Save(fv);
            Utils.Save(fl);
            Utils.Save(foreign);
            var favorites = Utils.GetTreeviewFavorites();
            // Assert.Single also proves each favorite appears once, and each keeps its DTO type,
            // variable or logic.
            Assert.IsType<uxDtoVariable>(Assert.Single(favorites, f => f.ElementGuid == fv.ElementGuid));
            Assert.IsType<uxDtoLogic>(Assert.Single(favorites, f => f.ElementGuid == fl.ElementGuid));
            Assert.DoesNotContain(favorites, f => f.ElementGuid == foreign.ElementGuid);
        }

        /// <summary>
        /// A file holding an array of functions and an enum file are each loaded twice; the second
        /// load must add no rows, parameters or tree nodes.
        /// </summary>
        [Fact]
        public void LoadByFileAndEnums_StoreOnceEvenWhenLoadedTwice()
        {
            string sysName = "Lib" + Short(), enumName = "ENUM_" + Short(), culture = "e" + Short();
            // ElementGuid is cleared in the file, so the second load has no guid to find the first
            // by; the checks below show it is matched by name and system name.
            string file = WriteJson(new[] { Fn(null, "fnOne", "int x"), Fn(null, "fnTwo", "int y") }.Select(f =>
            {
                f.ElementGuid = null;
                f.SystemName = sysName;
                return f;
            }));
            Utils.LoadByFile(file);
            Utils.LoadByFile(file);
            foreach (string n in new[] { "fnOne", "fnTwo" })
            {
                Assert.Equal(1, Count<Function>(f => f.Name == n && f.SystemName == sysName));
                Assert.Single(Utils.GetFunctionByName(n, sysName).Parameters);
                Assert.Single(TreeUtil.GetNodes("function"), x => x.Name == n && x.SystemName == sysName);
            }

            // Two values of one user enum, with display orders 1 and 2.
            string enums = WriteFile("enums.json", "[{\"Name\":\"" + enumName + "\",\"Value\":\"V1\",\"UserValue\":\"1\",\"EnumType\":\"user\",\"DisplayOrder\":1},"
                + "{\"Name\":\"" + enumName + "\",\"Value\":\"V2\",\"UserValue\":\"2\",\"EnumType\":\"user\",\"DisplayOrder\":2}]");
            Utils.LoadEnumsFromFileSystem(enums);
            Utils.LoadEnumsFromFileSystem(enums);
            // A fresh culture value means only the option seeded below has this language; Dispose
            // sets the culture back to "en".
            Program.Culture = culture;
            Seed(new UserOption { Name = "mode", Lang = culture, DisplayOrder = 1, EnumType = enumName });
            // GetAll yields just the seeded option, and its EnumList holds each of the two values
            // once although the enum file was loaded twice.
            Assert.Equal(new[] { "V1", "V2" }, Assert.Single(new Options().GetAll()).EnumList.OrderBy(v => v));
        }
    }
}
