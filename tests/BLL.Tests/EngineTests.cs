/*
 * Drives MQL5 generation, prototype parsing and flowchart XML writing on data seeded into the
 * databases, then checks the output text piece by piece. The GetCode tests build a Hashtable keyed
 * by system or loop guid. Each entry lists begin and terminate lines marking where elements open
 * and close; the test loads the system into the shell and searches the source with Block and an
 * ordered scan. Drawing stores elements and a diagram, reads the system back through the mapper
 * and returns the FUNCTION element cXmlEngine writes. The remaining tests pass DTOs straight to
 * Mql5Branch, Mql5Function and DependencyData.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BLL.Engines;
using BLL.Engines.Mql5;
using Microsoft.CSharp;
using MT5.Model;
using ProgramMain;
using UxDto;
using Xunit;

namespace BLL.Tests
{
    /// <summary>MQL5 generation, function prototypes and flowchart XML.</summary>
    public class EngineTests : TestBase
    {
        /// <summary>The text from head to the brace that closes its first block.</summary>
        private static string Block(string code, string head)
        {
            // depth counts braces from the first '{' after head. For "f(){a{b}c}" with head "f()",
            // depth goes 1, 2, 1, 0, and the substring ends at the last brace.
            int i = code.IndexOf(head, StringComparison.Ordinal), depth = 0;
            Assert.True(i >= 0, "missing: " + head);
            for (int j = code.IndexOf('{', i); j >= 0 && j < code.Length; j++)
                if (code[j] == '{')
                    depth++;
                else if (code[j] == '}' && --depth == 0)
                    return code.Substring(i, j - i + 1);
            // Reached when the braces after head never balance.
            throw new Xunit.Sdk.XunitException("not closed: " + head);
        }

        /// <summary>Compiles an INativeCode extension for elements of this type into the extension folder.</summary>
        private static string CompileExtension(string type, string call)
        {
            // The extension folder may not exist yet; CreateDirectory leaves an existing one
            // alone.
            Directory.CreateDirectory(Utils.GetExtensionDirectory());
            string dll = Path.Combine(Utils.GetExtensionDirectory(), type + ".dll");
            // The references are System.dll and the BLL.dll beside the test binaries; the source
            // refers to ExtensionInterfaces.INativeCode and UxDto.uxDtoElement.
            var parameters = new CompilerParameters(new[] { "System.dll", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BLL.dll") }, dll);
            // The generated class returns call as its Call text, null Dependencies and empty
            // strings for the rest, so only the call line can show up in the program.
            CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "public class Ext : ExtensionInterfaces.INativeCode { public string Call { get { return \"" + call + "\"; } }"
                + " public System.Collections.Generic.List<UxDto.uxDtoElement> Dependencies { get { return null; } }"
                + " public string Declaration { get { return \"\"; } } public string Prototype { get { return \"\"; } } public string Code { get { return \"\"; } } }");
            // Any compiler errors are joined into the failure message.
            Assert.False(r.Errors.HasErrors, string.Join("\n", r.Errors.Cast<CompilerError>()));
            return dll;
        }

        [Fact]
        public void GetCode_WritesTheProgramOfTheSelectedSystem()
        {
            // Called first, before anything else is set up; its result is not used.
            Utils.GetTreeViewFunctions();
            string s = Short(), enumName = "ENUM_G" + s, extType = "ext" + s;
            uxDtoFunction sys = NewSystem("Gen" + s);
            string sg = sys.ElementGuid;

            // count, hits and mode are expected as declarations. end sits in the false branch
            // below, and "return ;" is expected there.
            uxDtoVariable count = Var(sys, "count", "int", "5"), hits = Var(sys, "hits", "int", "hits + 1"), mode = Var(sys, "mode", "int", "MODE_A", "parameter"), end = Var(sys, "end", "void", "", "end", "end");
            mode.EnumName = enumName;
            // hits is declared with DefaultValue 0, while its Value "hits + 1" is expected as an
            // assignment in the body.
            hits.DefaultValue = "0";
            // These rows produce the "#define MODE_A 1" and "#define MODE_B 2" lines checked
            // later.
            Seed(new Enumeration { Name = enumName, Value = "MODE_A", UserValue = "1", EnumType = "user", DisplayOrder = 1 },
                 new Enumeration { Name = enumName, Value = "MODE_B", UserValue = "2", EnumType = "user", DisplayOrder = 2 });
            // The start element's Comment holds an include, which must come out before the
            // variable declarations.
            var start = new uxDtoElement { ElementGuid = G(), Name = "start", Type = "start", Comment = "#include <x.mqh>", SystemGuid = sg, SystemName = sys.Name };
            // Two conditions joined by AND: Close[1] crossing up over Open[1], then count > 2. The
            // expected if line appears in the order list below.
            var logic = new uxDtoLogic(sys.Name, "Signal")
            {
                ElementGuid = G(), SystemGuid = sg, Conditions =
                {
                    new uxDtoCondition { LeftOperand = "Close[1]", Operator = "CROSS_UP", RightOperand = "Open[1]", NextOperation = "AND" },
                    new uxDtoCondition { LeftOperand = "count", Operator = "GREATER_THAN", RightOperand = "2", NextOperation = "" },
                },
            };
            // iMA is copied into the system and its ma_period set to 50, which shows up in the
            // handle call inside OnInit.
            uxDtoFunction ima = Utils.GetFunctionByName("iMA", "MT5");
            Utils.SaveAsToSystem(ref ima, sys, "functions", sys.Name, 0);
            ima.Parameters.Single(p => p.Name == "ma_period").Value = "50";
            var loop = new uxDtoFunction { ElementGuid = G(), Name = "Repeat", Type = "loop", FunctionTypeType = "loop", Code = "for(int i = 0; i < 3; i++)", SystemGuid = sg, SystemName = sys.Name };
            // ext's Type matches the name of the DLL compiled below for that type.
            var ext = new uxDtoElement { ElementGuid = G(), Name = "Ext", Type = extType, SystemGuid = sg, SystemName = sys.Name };
            foreach (uxDtoVariable v in new[] { count, hits, mode, end })
                Utils.Save(v);
            Utils.Save(ima);
            Utils.Save(loop);
            Utils.Save(logic);
            Utils.Save(start);
            Utils.Save(ext);
            string dll = CompileExtension(extType, "ExtCall_" + s + "();");
            // The system is loaded only after every element is saved.
            Program.ShellService.LoadSystem(sg);

            // Element lines read kind|element|guid. "||entry" marks the system's own begin and
            // end, and "begin|row||true" and its kin frame the logic's two branches.
            Func<string, string> begin = g => "begin|element|" + g, terminate = g => "terminate|element|" + g;
            // The system's list runs start, hits, iMA, the extension and the logic, with the loop
            // in the true row and end in the false row. The loop's key holds count, which
            // therefore lands inside the loop. "mt5-OnTick" holds the system itself.
            var itl = new Hashtable
            {
                { sg, new List<string> { begin(sg) + "||entry", begin(start.ElementGuid), terminate(start.ElementGuid), begin(hits.ElementGuid), terminate(hits.ElementGuid), begin(ima.ElementGuid), terminate(ima.ElementGuid),
                    begin(ext.ElementGuid), terminate(ext.ElementGuid), begin(logic.ElementGuid), "begin|row||true", begin(loop.ElementGuid), terminate(loop.ElementGuid),
                    "terminate|row||true", "begin|row||false", begin(end.ElementGuid), terminate(end.ElementGuid), "terminate|row||false",
                    terminate(logic.ElementGuid), terminate(sg) + "||entry" } },
                { loop.ElementGuid, new List<string> { begin(count.ElementGuid), terminate(count.ElementGuid) } },
                { "mt5-OnTick", new List<string> { begin(sg), terminate(sg) } },
            };
            string code;
            // The finally block removes the DLL even if GetCode throws, and removes the folder too
            // once it is empty.
            try
            {
                code = new Mql5Engine().GetCode(itl);
            }
            finally
            {
                File.Delete(dll);
                if (!Directory.EnumerateFileSystemEntries(Utils.GetExtensionDirectory()).Any())
                    Directory.Delete(Utils.GetExtensionDirectory());
            }

            // Each line must stand on a line of its own. Prefixing NL to the code lets a match on
            // its very first line count.
            foreach (string line in new[] { "#define CHART NULL", "#define MODE_A 1", "#define MODE_B 2", "int count = 5;", "int hits = 0;", "int _handle_iMA;",
                "double _buffer_iMA[1 + 1];", "double _iMA = 0;", "#include <x.mqh>" })
                Assert.Contains(NL + line + NL, NL + code);
            // Includes from the start element's comment must precede the variable declarations.
            Assert.True(code.IndexOf("#include <x.mqh>", StringComparison.Ordinal) < code.IndexOf("int count = 5;", StringComparison.Ordinal), "includes come before the variables");
            string onInit = Block(code, "int OnInit()");
            // The indicator handle is created in OnInit, with the period 50 set above.
            Assert.Contains("_handle_iMA =iMA(SYMBOL_CURRENT,PERIOD_CURRENT,50,0,MODE_SMA,PRICE_CLOSE);", onInit);
            // Each head occurs exactly once: splitting on it gives one more piece than it has
            // occurrences.
            foreach (string head in new[] { "int OnInit()", "void OnDeinit(", "void fnWriteComment(" })
                Assert.Equal(1, code.Split(new[] { head }, StringSplitOptions.None).Length - 1);
            // The OnInit placeholder must have been replaced.
            Assert.DoesNotContain("__VTS_ONINIT_CODE__", code);
            // OnTick calls the system by name, from the "mt5-OnTick" entry.
            Assert.Contains(sys.Name + "();", Block(code, "void OnTick()"));

            string body = Block(code, "void " + sys.Name + "()");
            // Braces must balance across the whole program.
            Assert.Equal(code.Count(c => c == '{'), code.Count(c => c == '}'));
            // These fragments must appear in the system body in this order: the assignment, the
            // buffer copy, the extension call, the if, the loop wrapping count, the else, and
            // finally end's return.
            string[] order =
            {
                "hits = hits + 1;",
                "if(CopyBuffer(_handle_iMA, 0,1, 1, _buffer_iMA) != -1)\n _iMA = _buffer_iMA[0];",
                "ExtCall_" + s + "();",
                "if ( ( ( ( Close[1] > Open[1] ) && ( Close[1+1] < Open[1+1]) ) ) && ( count > 2 ))" + NL + "{",
                "for(int i = 0; i < 3; i++)" + NL + "{" + NL + "count = 5;" + NL + "}",
                "}" + NL + "else" + NL + "{",
                "return ;",
            };
            // at moves past each match, so a fragment that only appears earlier, or overlaps the
            // previous one, fails.
            int at = 0;
            foreach (string part in order)
            {
                int next = body.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(next >= at, "not found in order: " + part + NL + body);
                at = next + part.Length;
            }
            // No loop placeholder may remain in the output.
            Assert.DoesNotContain("LOOP__", code);
        }

        [Fact]
        public void GetCode_SplicesEachLoopUnderItsOwnName()
        {
            // This system holds two loops whose names, R and R1, are such that one is a prefix of
            // the other.
            uxDtoFunction sys = NewSystem("Loops" + Short());
            uxDtoVariable a = Var(sys, "a", "int", "1"), b = Var(sys, "b", "int", "2");
            Utils.Save(a);
            Utils.Save(b);
            // The loops are created without names here; names and codes are assigned in each pass
            // below.
            var loops = new[] { "R", "R1" }.Select(n => new uxDtoFunction { ElementGuid = G(), Type = "loop", FunctionTypeType = "loop", SystemGuid = sys.ElementGuid, SystemName = sys.Name }).ToArray();
            Func<string, List<string>> lines = g => new List<string> { "begin|element|" + g, "terminate|element|" + g };
            // The first loop's key lists a and the second loop's key lists b, so each body has a
            // known content.
            var itl = new Hashtable
            {
                { sys.ElementGuid, new List<string> { "begin|element|" + sys.ElementGuid + "||entry" }.Concat(lines(loops[0].ElementGuid)).Concat(lines(loops[1].ElementGuid))
                    .Concat(new[] { "terminate|element|" + sys.ElementGuid + "||entry" }).ToList() },
                { loops[0].ElementGuid, lines(a.ElementGuid) }, { loops[1].ElementGuid, lines(b.ElementGuid) },
            };
            Program.ShellService.LoadSystem(sys.ElementGuid);
            // Both ways round, so the shorter name is spliced first once.
            foreach (string[] names in new[] { new[] { "R", "R1" }, new[] { "R1", "R" } })
            {
                for (int i = 0; i < 2; i++)
                {
                    // Each pass saves the loops with its own naming, so both orders go through the
                    // engine.
                    loops[i].Name = names[i];
                    loops[i].Code = "while(" + names[i] + " > 0)";
                    Utils.Save(loops[i]);
                }
                string code = new Mql5Engine().GetCode(itl);
                // Each while must wrap its own variable. If the names were mixed up, "a = 1;"
                // would end up under the wrong loop.
                Assert.Contains("while(" + names[0] + " > 0)" + NL + "{" + NL + "a = 1;" + NL + "}", code);
                Assert.Contains("while(" + names[1] + " > 0)" + NL + "{" + NL + "b = 2;" + NL + "}", code);
            }
        }

        [Fact]
        public void FunctionPrototype_IsParsedFromCodeAndWrittenBack()
        {
            // level carries a default of 1.5 and period has none.
            var f = new uxDtoFunction { ElementGuid = G(), Code = "double fnCalc(int period, double level = 1.5)\n{ ... }" };
            Utils.ParseFunctionPrototypeFromCode(ref f);
            Assert.Equal(new[] { "fnCalc", "double" }, new[] { f.Name, f.ReturnType });
            // period has no default, so its line ends with a space.
            Assert.Equal(new[] { "period int ", "level double 1.5" }, f.Parameters.Select(p => p.Name + " " + p.DataType + " " + p.DefaultValue));
            // Every parameter points back to the function through FunctionParameterGuid.
            Assert.All(f.Parameters, p => Assert.Equal(f.ElementGuid, p.FunctionParameterGuid));
            var guids = f.Parameters.Select(p => p.ElementGuid).ToList();

            // The prototype is written back without defaults and without spaces after commas.
            string prototype = Utils.GetCodePrototype(f);
            Assert.Equal("double fnCalc(int period,double level)", prototype);
            f.Code = prototype + "\n{\n}";
            // Parsing the written prototype again must keep the same parameter ElementGuids, in
            // the same order.
            Utils.ParseFunctionPrototypeFromCode(ref f);
            Assert.Equal("fnCalc", f.Name);
            Assert.Equal(guids, f.Parameters.Select(p => p.ElementGuid));
            Assert.Equal(new[] { "period int", "level double" }, f.Parameters.Select(p => p.Name + " " + p.DataType));

            // By-reference parameters stay by reference.
            f.Code = "void fnShiftPrice(double &price, const int offset, double &buf[])\n{\n}";
            Utils.ParseFunctionPrototypeFromCode(ref f);
            // const is dropped, and & moves next to the type, arrays included.
            Assert.Equal("void fnShiftPrice(double& price,int offset,double& buf[])", Utils.GetCodePrototype(f));
        }

        /// <summary>Stores the elements, draws them and returns the XML of the drawing.</summary>
        private static XElement Drawing(string nodes, string links, params string[] elements)
        {
            // Maps each element's short name to a new guid. Node Tags written as {Name} are then
            // replaced with those guids.
            var guids = new Dictionary<string, string>();
            foreach (string e in elements)
            {
                // Each entry has the form name:type.
                string[] nt = e.Split(':');
                guids[nt[0]] = G();
                Utils.Save(new uxDtoElement { ElementGuid = guids[nt[0]], Name = nt[0], Type = nt[1], Version = "1" });
            }
            foreach (var pair in guids)
                nodes = nodes.Replace("{" + pair.Key + "}", pair.Value);
            // A new system, stored and read back as the shell does.
            uxDtoFunction sys = Utils.NewSystem("fnDraw" + Short());
            // The diagram is stored as ASCII XML bytes under a Diagram root with a Tag, holding
            // the nodes and then the links.
            sys.DrawingXml = Encoding.ASCII.GetBytes("<Diagram Tag=\"d\">" + nodes + links + "</Diagram>");
            Utils.Save(sys);
            // The system is read back from storage and mapped to dtoFunction, the type GetXml
            // takes.
            var fn = Program.Mapper.Map<dtoFunction>(Utils.GetSystem(sys.ElementGuid));
            var reports = new List<BuildProgress>();
            // The engine is given 1 and 2, and exactly those steps must appear among the reports.
            XElement root = XElement.Parse(new cXmlEngine(new SyncProgress(reports), 1, 2).GetXml(fn));
            Assert.Equal(new[] { 1, 2 }, reports.Select(r => r.Step).Distinct());
            XElement function = root.Element("FUNCTION");
            // FUNCTION carries the system's name and guid, type "system", and an empty version and
            // value.
            Assert.Equal(new[] { sys.Name, "", "system", sys.ElementGuid, "" }, new[] { "NAME", "VERSION", "TYPE", "GUID", "VALUE" }.Select(a => (string)function.Attribute(a)));
            return function;
        }

        /// <summary>
        /// Adds reports to the list on the calling thread, unlike Progress&lt;T&gt;, which posts
        /// them to the captured synchronization context.
        /// </summary>
        private class SyncProgress : IProgress<BuildProgress>
        {
            private readonly List<BuildProgress> m_list;
            public SyncProgress(List<BuildProgress> list) { m_list = list; }
            public void Report(BuildProgress value) { m_list.Add(value); }
        }

        /// <summary>
        /// The row's name sits in its third cell.
        /// </summary>
        private static string Row(string name) { return "<Row><Cell/><Cell/><Cell>" + name + "</Cell></Row>"; }

        private static string Links(XElement row)
        {
            // Lists a row's links as LINKNUMBER:NAME, taking the single element nested under each
            // link.
            return string.Join(" ", row.Elements("LINK").Select(l => (string)l.Attribute("LINKNUMBER") + ":" + (string)l.Elements().Single().Attribute("NAME")));
        }

        [Fact]
        public void GetXml_WritesTheFlowchartNested()
        {
            // Start leads to Check. Check's true row links to A (text 2), B (no text) and C (text
            // 1), and its false row links to End.
            XElement function = Drawing(
                "<TableNode Id=\"s\" Caption=\"&lt;b&gt; Start &lt;/b&gt;\" Tag=\"{Begin}\">" + Row("next") + "</TableNode>"
                + "<TableNode Id=\"l\" Caption=\"Check\" Tag=\"{Check}\">" + Row("true") + Row("false") + "</TableNode>"
                + "<TableNode Id=\"a\" Tag=\"{A}\"/><TableNode Id=\"b\" Tag=\"{B}\"/><TableNode Id=\"c\" Tag=\"{C}\"/><TableNode Id=\"e\" Tag=\"{End}\"/>",
                "<Link From=\"s\" Row=\"0\" To=\"l\"/><Link From=\"l\" Row=\"0\" To=\"a\" Text=\"2\"/><Link From=\"l\" Row=\"0\" To=\"b\" Text=\"\"/>"
                + "<Link From=\"l\" Row=\"0\" To=\"c\" Text=\"1\"/><Link From=\"l\" Row=\"1\" To=\"e\"/>",
                "Begin:start", "Check:logic", "A:variable", "B:variable", "C:variable", "End:end");

            // Only the start node sits at the top; everything else nests beneath it.
            XElement start = Assert.Single(function.Elements());
            Assert.Equal(new[] { "start", "Begin" }, new[] { start.Name.LocalName, (string)start.Attribute("NAME") });
            XElement startRow = Assert.Single(start.Elements("ROW"));
            // A row takes its name from the third cell, and the start row's LOGICNAME is empty.
            Assert.Equal(new[] { "next", "" }, new[] { (string)startRow.Attribute("NAME"), (string)startRow.Attribute("LOGICNAME") });
            XElement logic = Assert.Single(startRow.Element("LINK").Elements("logic"));
            // The logic's rows carry the logic's name as LOGICNAME.
            Assert.Equal(new[] { "true:Check", "false:Check" }, logic.Elements("ROW").Select(r => (string)r.Attribute("NAME") + ":" + (string)r.Attribute("LOGICNAME")));
            // SortLinks: "2" gets key 2, the unnumbered link 1, and "1" is bumped past both to 3.
            Assert.Equal(":B 2:A 1:C", Links(logic.Elements("ROW").First()));
            // The false row holds a single unnumbered link to End, written as an end element.
            Assert.Equal(":End", Links(logic.Elements("ROW").Last()));
            Assert.Equal("end", logic.Elements("ROW").Last().Element("LINK").Elements().Single().Name.LocalName);

            // A link back to an earlier node does not walk that node again.
            XElement loop = Drawing("<TableNode Id=\"s\" Caption=\"start\" Tag=\"{S}\">" + Row("next") + "</TableNode><TableNode Id=\"a\" Tag=\"{A}\">" + Row("next") + "</TableNode>",
                "<Link From=\"s\" Row=\"0\" To=\"a\"/><Link From=\"a\" Row=\"0\" To=\"s\"/>", "S:start", "A:variable");
            // S leads to A and A leads back to S, so A's link is left empty.
            Assert.Empty(loop.Element("start").Element("ROW").Element("LINK").Element("variable").Element("ROW").Element("LINK").Elements());
            // Without a drawing only the root and the function are written.
            string bare = new cXmlEngine(null, 0, 0).GetXml(new dtoFunction { ElementGuid = G(), Name = "fnBare", Type = "function", Version = "" });
            Assert.Empty(XElement.Parse(bare).Element("FUNCTION").Elements());
        }

        [Fact]
        public void SortLinks_OrdersByNumberAndBumpsDuplicates()
        {
            // One row has four links with the texts 10, 9, " 3 " and 3.
            XElement function = Drawing(
                "<TableNode Id=\"s\" Caption=\"start\" Tag=\"{S}\">" + Row("next") + "</TableNode>"
                + "<TableNode Id=\"a\" Tag=\"{A}\"/><TableNode Id=\"b\" Tag=\"{B}\"/><TableNode Id=\"c\" Tag=\"{C}\"/><TableNode Id=\"d\" Tag=\"{D}\"/>",
                "<Link From=\"s\" Row=\"0\" To=\"a\" Text=\"10\"/><Link From=\"s\" Row=\"0\" To=\"b\" Text=\"9\"/>"
                + "<Link From=\"s\" Row=\"0\" To=\"c\" Text=\" 3 \"/><Link From=\"s\" Row=\"0\" To=\"d\" Text=\"3\"/>",
                "S:start", "A:variable", "B:variable", "C:variable", "D:variable");
            // The padded " 3 " sorts as 3 and keeps its text. The plain "3" collides with it and
            // is bumped after it, still below 9 and 10.
            Assert.Equal(" 3 :C 3:D 9:B 10:A", Links(function.Element("start").Element("ROW")));
        }

        [Fact]
        public void Mql5Branch_ConditionsAndCrossOvers()
        {
            // Builds a condition together with its opening and closing parenthesis counts.
            Func<string, string, string, string, int, int, dtoCondition> c = (l, op, r, next, open, close) =>
                new dtoCondition { LeftOperand = l, Operator = op, RightOperand = r, NextOperation = next, NumOpenParenthesis = open, NumCloseParenthesis = close };
            // Returns the Call text of a logic element named L built from the given conditions.
            Func<dtoCondition[], string> call = cs => new Mql5Branch(new dtoElement(G()) { Name = "L", Type = "logic", Conditions = cs.ToList() }).Call;

            // "or" is matched despite its case. The open and close counts of 1 group the OR pair,
            // and the whole condition is wrapped once more.
            Assert.Equal("if ( (( a == b ) || ( c <= d )) && ( e != f ))" + NL + "{" + NL,
                call(new[] { c("a", "EQUAL_TO", "b", "or", 1, 0), c("c", "LESS_THAN_EQUAL", "d", "AND", 0, 1), c("e", "NOT_EQUAL_TO", "f", "", 0, 0) }));
            // For cross_down, the left operand is below now and above one bar earlier. "High[ 2 ]"
            // loses its spaces, and the earlier bar becomes 2+1.
            Assert.Contains("( ( High[2] < Low ) && ( High[2+1] > Low) )", call(new[] { c("High[ 2 ]", "cross_down", "Low", "", 0, 0) }));
            string grouped = call(new[] { c("Close[1]", "CROSS_UP", "Open[1]", "OR", 1, 0), c("a", "LESS_THAN", "b", "", 0, 1) });
            // Grouping around a crossover must still leave the parentheses balanced.
            Assert.Equal(grouped.Count(x => x == '('), grouped.Count(x => x == ')'));

            // A function operand of the selected system is called again one bar earlier.
            uxDtoFunction sys = NewSystem("Br" + Short());
            // fnShift has two parameters, which are given the values 14 and 0.
            uxDtoFunction fn = Fn(sys, "fnShift", "int period", "int shift");
            fn.ReturnType = "double";
            fn.Parameters[0].Value = "14";
            fn.Parameters[1].Value = "0";
            Utils.Save(fn);
            // The function operand is looked up in the selected system.
            Globals.Active.SelectedSystem = sys;
            // Now, _fnShift is compared as it is. For the earlier bar, fnShift is called again
            // with its second argument 0 written as 0+1.
            Assert.Contains("( ( _fnShift > Close[0] ) && ( fnShift(14,0+1) < Close[0+1]) )", call(new[] { c("_fnShift", "CROSS_UP", "Close[0]", "", 0, 0) }));
            uxDtoFunction plain = Fn(sys, "fnPlain", "int period");
            plain.ReturnType = "double";
            Utils.Save(plain);
            // fnPlain, which has one parameter, is checked only for the current-bar comparison.
            Assert.Contains("( ( _fnPlain > Close[0] )", call(new[] { c("_fnPlain", "CROSS_UP", "Close[0]", "", 0, 0) }));

            // The false row opens an else on begin and closes it on terminate; the true row adds
            // nothing on begin.
            Assert.Equal("}" + NL + "else" + NL + "{" + NL, Mql5Branch.GetMqlRow("false", "begin"));
            Assert.Equal("}" + NL, Mql5Branch.GetMqlRow("false", "terminate"));
            Assert.Equal("", Mql5Branch.GetMqlRow("true", "begin"));
        }

        [Fact]
        public void Mql5Function_CallsPrototypesAndIndicators()
        {
            Func<string, string, string, string, int, dtoVariable> p = (name, type, value, def, order) =>
                new dtoVariable { Name = name, DataType = type, Value = value, DefaultValue = def, DisplayOrder = order };
            var add = new dtoFunction
            {
                Name = "fnAdd", ReturnType = "double", Code = "double fnAdd(int a, double b)\n{\n  __CALL__\n}",
                Parameters = { p("a", "integer", "1", "", 2), p("b", "double", "", "2.5", 1) },
                Dependencies = { new dtoDependency { Name = "fnLog", Data = "tag=__CALL__|template=L:5,V:x,O:NoSuchOption" } },
            };
            var m = new Mql5Function(add);
            // Parameters are ordered by DisplayOrder, so b (1) comes before a (2).
            Assert.Equal("double fnAdd(double b,int a)", m.Prototype);
            // The call assigns to _fnAdd. b's empty Value gives way to its DefaultValue 2.5, and a
            // passes 1.
            Assert.Equal("_fnAdd =fnAdd(2.5,1);", m.Call);
            // A function that is not an indicator has no OnInit code.
            Assert.Equal("", m.OnInitCode);
            // The template L:5,V:x,O:NoSuchOption becomes the dependency call in place of
            // __CALL__, with the unknown option name written as it stands.
            Assert.Contains("fnLog ( 5,x,NoSuchOption );", m.GeneratedCode);
            Assert.DoesNotContain("__CALL__", m.GeneratedCode);

            // LibraryFunctionName is used in the call instead of Name, and a void return assigns
            // nothing.
            Assert.Equal("iCustomMA(3);", new Mql5Function(new dtoFunction { Name = "myMa", LibraryFunctionName = "iCustomMA", ReturnType = "void", Parameters = { p("n", "int", "3", "", 1) } }).Call);
            var snippet = new Mql5Function(new dtoFunction { Name = "snip", ReturnType = "void", CodeType = "native-snippet", Code = "Print(1);" });
            // A native snippet becomes the call itself, with no generated code.
            Assert.Equal(new[] { "Print(1);", "" }, new[] { snippet.Call, snippet.GeneratedCode });

            var rsi = new Mql5Function(new dtoFunction
            {
                Name = "iRSI", ReturnType = "int", Tag = new uxDtoTag { Name = "mt5-indicator" },
                Parameters = { p("symbol", "string", "SYMBOL_CURRENT", "", 1), p("shift", "int", "2", "", 3), p("period", "int", "14", "", 2) },
            });
            // The mt5-indicator tag makes the function an indicator with a handle, a buffer and a
            // return variable.
            Assert.True(rsi.IsIndicator);
            // CopyBuffer starts at the shift value 2 and copies one element into the return
            // variable.
            Assert.Equal("if(CopyBuffer(_handle_iRSI, 0,2, 1, _buffer_iRSI) != -1)\n _iRSI = _buffer_iRSI[0];\n", rsi.Call);
            // The handle call takes symbol and period in DisplayOrder and leaves out the shift.
            Assert.Equal("_handle_iRSI =iRSI(SYMBOL_CURRENT,14);", rsi.OnInitCode);
            // The buffer is sized shift + 1; the handle is an integer and the value a double.
            Assert.Equal(new[] { "_iRSI double", "_handle_iRSI integer", "_buffer_iRSI[2 + 1] double" },
                new[] { rsi.ReturnVariable, rsi.HandleVariable, rsi.GetBufferVariable }.Select(v => v.Name + " " + v.DataType));
        }

        [Fact]
        public void DependencyData_ParsesTypeAndData()
        {
            // "variable:int" splits into ElementType and DataType, and Data with no key=value pair
            // comes back as Include.
            var inc = new DependencyData(new dtoDependency { Name = "include", Type = "variable:int", Data = "#include <a.mqh>", ElementGuid = "e", DependencyGuid = "d" });
            Assert.Equal(new[] { "variable", "int", "#include <a.mqh>", "e", "d", "include" },
                new[] { inc.ElementType, inc.DataType, inc.Include, inc.ElementGuid, inc.DependencyGuid, inc.Name });

            // Keys are case-insensitive and the later value wins, trimmed to "5". Type is trimmed
            // as well, and comment keeps only the text before the second '='.
            var d = new DependencyData(new dtoDependency { Name = "fnX", Type = " function ", Data = "VALUE=1|value= 5 |Tag=__T__|template=L:1,O:x|comment=hi=there" });
            Assert.Equal(new[] { "function", null, null, "5", "__T__", "L:1,O:x", "hi" },
                new[] { d.ElementType, d.DataType, d.Include, d.Value, d.TagName, d.Template, d.Comment });
            // A bare "value" with no '=' gives an empty Value.
            Assert.Equal("", new DependencyData(new dtoDependency { Name = "v", Data = "value" }).Value);
        }
    }
}
