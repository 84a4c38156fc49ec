/*
 * Tests the compiler call, the file and folder helpers, value conversions, the edit-right check
 * and a few failure paths. The compile test runs a compiler executable from the test output folder
 * and checks the log text it leaves. One run uses /bin/sh to flood the error stream. The copy test
 * writes a settings file under the data directory's Export folder to switch on overwriting of
 * Database files, and removes it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using BLL.Engines.Mql5;
using MT5.Model;
using PlatformEnum;
using UxDto;
using Xunit;

namespace BLL.Tests
{
    /// <summary>The compiler call, files and folders, conversions, edit rights and error paths.</summary>
    public class ToolTests : TestBase
    {
        /// <summary>
        /// Compile returns true for both the good and the bad script; the outcome of the build
        /// shows in the log text and stdout rather than in the return value.
        /// </summary>
        [Fact]
        public void Compile_RunsTheCompilerAndReadsItsLog()
        {
            string compiler = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mql5Compiler.exe");
            string good = WriteFile("good.mq5", "int OnInit()\n{\n   return(0);\n}\nvoid OnTick()\n{\n}\n");
            string stdout = "", stderr = "", log = "";
            // The second argument is the command line passed to the compiler, and the last ref
            // argument receives the log text.
            Assert.True(vProcess.Compile(compiler, "/compile:\"" + good + "\"", good, ref stdout, ref stderr, false, ref log));
            // The log reports the file, its 7 lines, its 2 functions, the brace balance and the
            // error count, plus the full command line with a /log: option added.
            foreach (string part in new[] { "file: good.mq5", "lines: 7", "functions: 2", "braces: balanced", "0 error(s)", compiler + " /compile:\"" + good + "\" /log:" })
                Assert.Contains(part, log);
            // The log file is written next to the script under the script's name with a .log
            // extension.
            Assert.True(File.Exists(Path.Combine(Tmp, "good.log")));

            string bad = WriteFile("bad.mq5", "void OnTick()\n{\n");
            log = "";
            Assert.True(vProcess.Compile(compiler, "/compile:\"" + bad + "\"", bad, ref stdout, ref stderr, true, ref log));
            // The bad script opens a brace it never closes.
            Assert.Contains("unbalanced braces", log);
            Assert.Contains("1 error(s)", stdout);

            // A script named in capitals keeps its text; the log goes beside it.
            string upper = WriteFile("UPPER.MQ5", "void OnTick()\n{\n}\n");
            vProcess.Compile(compiler, "/compile:\"" + upper + "\"", upper, ref stdout, ref stderr, false, ref log);
            Assert.Equal("void OnTick()\n{\n}\n", File.ReadAllText(upper));
            Assert.True(File.Exists(Path.Combine(Tmp, "UPPER.log")));

            // A compiler that fills the error pipe before it writes its output is read to the end.
            var run = System.Threading.Tasks.Task.Run(() => vProcess.Compile("/bin/sh", "-c \"head -c 100000 /dev/zero >&2; echo compiled\"", good, ref stdout, ref stderr, false, ref log));
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)) && run.Result);
            // All 100000 bytes arrive in stderr and stdout starts with "compiled".
            Assert.Equal(new[] { 100000, 0 }, new[] { stderr.Length, stdout.IndexOf("compiled") });
        }

        /// <summary>
        /// Copy copies files and subfolders but keeps existing files in a Database folder unless
        /// the Export settings file turns overwrite on; a destination that does not exist yet
        /// receives everything.
        /// </summary>
        [Fact]
        public void Files_CopyFoldersAndProgramFolders()
        {
            string src = Path.Combine(Tmp, "src"), dst = Path.Combine(Tmp, "dst"), fresh = Path.Combine(Tmp, "fresh");
            WriteFile("src/a.txt", "a");
            WriteFile("src/sub/a.txt", "sub a");
            WriteFile("src/Database/new.db", "new");
            WriteFile("dst/a.txt", "old");
            WriteFile("dst/Database/old.db", "old");
            // GetAllFiles recurses into subfolders and returns bare file names, so a.txt appears
            // twice.
            Assert.Equal(new[] { "a.txt", "a.txt", "new.db" }, Sorted(Utils.GetAllFiles(src).ToArray()));

            string export = Path.Combine(Utils.GetDataDirectory(), "Export");
            string settings = Path.Combine(export, "Database", "settings.txt");
            // The Export folder sits in the shared data directory, so the finally block removes
            // only what this test added.
            bool existed = Directory.Exists(export);
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            try
            {
                File.WriteAllText(settings, "overwrite=false");
                // dst/a.txt takes the new text even under overwrite=false; only the Database
                // folder is held back.
                Utils.Copy(src, dst);
                Assert.Equal(new[] { "a", "sub a" }, new[] { File.ReadAllText(Path.Combine(dst, "a.txt")), File.ReadAllText(Path.Combine(dst, "sub", "a.txt")) });
                Assert.False(File.Exists(Path.Combine(dst, "Database", "new.db")));
                Utils.Copy(src, fresh);
                Assert.True(File.Exists(Path.Combine(fresh, "Database", "new.db")));

                // Surrounding spaces, a trailing newline and capitals still count as overwrite
                // being on.
                File.WriteAllText(settings, " Overwrite=TRUE \n");
                Utils.Copy(src, dst);
                Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "Database", "new.db")));
            }
            finally
            {
                if (existed)
                    File.Delete(settings);
                else
                    Directory.Delete(export, true);
            }

            Assert.True(Path.IsPathRooted(Utils.GetDataDirectory()) && Directory.Exists(Utils.GetDataDirectory()));
            Assert.Equal(Path.Combine(Utils.GetDataDirectory(), "extensions"), Utils.GetExtensionDirectory());
            // GetAppVersion is the version of the assembly that contains Utils.
            Assert.Equal(typeof(Utils).Assembly.GetName().Version.ToString(), Utils.GetAppVersion());
        }

        [Fact]
        public void Convert_DefaultValue_AndParameterDataType()
        {
            // Nullable numbers convert to true when not null and not zero, strings only when they
            // read "true" in any case, and bools become 1 or 0.
            Assert.Equal(new[] { true, false, false, true, false }, new[] { Utils.Convert((int?)2), Utils.Convert((int?)0), Utils.Convert((int?)null), Utils.Convert((decimal?)0.5m), Utils.Convert((decimal?)null) });
            Assert.Equal(new[] { true, false, false, false }, new[] { "TRUE", "False", "yes", null }.Select(x => Utils.Convert(x)));
            Assert.Equal(new[] { 1, 0 }, new[] { Utils.Convert(true), Utils.Convert(false) });
            // The default text for each type: void gives an empty string and string gives the
            // literal "value".
            Assert.Equal(new[] { "0", "0", "0.0", "Black", "", "value", "0" },
                new[] { "int", "datetime", "double", "color", "void", "string", "bool" }.Select(Utils.DefaultValue));
            // Type names match regardless of case ("Color", "DateTime"), and a name with no entry,
            // such as float, gives UNDEFINED.
            Assert.Equal(new[] { ParamterDataType.INT, ParamterDataType.STRING, ParamterDataType.BOOL, ParamterDataType.COLOR, ParamterDataType.DATETIME, ParamterDataType.DOUBLE, ParamterDataType.UNDEFINED },
                new[] { "int", "string", "bool", "Color", "DateTime", "double", "float" }.Select(Utils.GetParameterDataType).ToArray());
        }

        /// <summary>
        /// AllowMqlEdit decides from the author, the function kind, the library function name and a
        /// flag whether the MQL text of a function may be edited.
        /// </summary>
        [Fact]
        public void AllowMqlEdit_ProtectsPlatformCode()
        {
            // The platform library is loaded first; OnTick in the cases below is one of its
            // functions.
            Utils.GetTreeViewFunctions();
            uxDtoFunction lib = Fn(null, "lib" + Short()), pt = Fn(null, "lib" + Short());
            lib.Author = "acme";
            pt.Author = "priteTo";
            Utils.Save(lib);
            Utils.Save(pt);
            Func<string, string, string, uxDtoFunction> f = (author, type, library) =>
                new uxDtoFunction { Name = "f", Author = author, FunctionTypeType = type, LibraryFunctionName = library };

            // Allowed: a platform function by the platform's own author when the flag is true, a
            // user mql function, and a platform function whose library name is a stored function
            // by another author.
            Assert.True(Utils.AllowMqlEdit(f("MetaQuotes", "function-platform", null), true));
            Assert.True(Utils.AllowMqlEdit(f("User", "function-mql", null), false));
            Assert.True(Utils.AllowMqlEdit(f("acme", "function-platform", lib.Name), false));
            // Refused: a drawing function, the platform author in lower case, an mql function with
            // author "PriteTo", library names that are a platform function, one stored by
            // "priteTo" or one not stored at all, and a null author.
            Assert.False(Utils.AllowMqlEdit(f("user", "function-drawing", null), false));
            Assert.False(Utils.AllowMqlEdit(f("metaquotes", "function-mql", null), false));
            Assert.False(Utils.AllowMqlEdit(f("PriteTo", "function-mql", lib.Name), false));
            Assert.False(Utils.AllowMqlEdit(f("acme", "function-platform", "OnTick"), false));
            Assert.False(Utils.AllowMqlEdit(f("acme", "function-platform", pt.Name), false));
            Assert.False(Utils.AllowMqlEdit(f("acme", "function-platform", "noSuch" + Short()), false));
            Assert.False(Utils.AllowMqlEdit(f(null, "function-mql", null), false));
        }

        /// <summary>
        /// Each failure path ends in null, an empty string or fallback code rather than an
        /// exception.
        /// </summary>
        [Fact]
        public void ErrorPaths_AreHandled()
        {
            // A file with a .txt extension is not loaded although its text is valid JSON.
            Assert.Null(Utils.LoadJsonFile(WriteFile("function.txt", "{}")));

            string name = "missing" + Short();
            var options = new Options();
            Assert.Null(options.Get(name));
            Assert.Null(Utils.GetOption(name));
            // SetValue on an unknown option name creates no row, so GetValue stays empty and no
            // UserOption with that name exists.
            options.SetValue(name, "x", true);
            Assert.Equal("", options.GetValue(name));
            using (var dal = new ConfigDAL<UserOption>())
                Assert.False(dal.Table.Any(o => o.Name == name));

            // A condition left at the placeholder: a comment and an always-false block.
            var condition = new dtoCondition { LeftOperand = "Close[1]", Operator = "GREATER_THAN", RightOperand = "enter a value or choose", NextOperation = "" };
            // Call holds the MQL the branch emits. The comment line ends with Environment.NewLine,
            // while the block itself uses \n.
            string call = new Mql5Branch(new dtoElement(G()) { Name = "Loose", Type = "logic", Conditions = { condition } }).Call;
            Assert.Equal("// Logic Loose not configured correctly. Open and configure the element for mql code generation" + NL + "if( 0 != 0 )\n{\n", call);
            // A logic element with no conditions at all also gets the false block.
            Assert.EndsWith("if( 0 != 0 )\n{\n", new Mql5Branch(new dtoElement(G()) { Name = "Empty", Type = "logic" }).Call);
        }
    }
}
