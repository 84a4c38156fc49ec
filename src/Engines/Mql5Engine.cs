/*
 * Turns a table of ITL line lists into one MQL5 source text. GetCode first registers extern
 * variables and system dependencies from the database. ProcessItl then parses each ITL list into
 * lines, building loop bodies and function wrappers, and a second, library-only dependency pass
 * follows. Registered elements live in m_elementList, unique by Name through Add, while includes
 * and loop bodies collect in their own fields. Output is written as defines, includes, variable
 * declarations and function code, after which loop markers and the OnInit marker are replaced by
 * text gathered earlier. Fields are never cleared, so a second GetCode call on the same instance
 * starts with the first call's elements, includes and loop bodies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using MT5.Model;
using MT5.Engines;
using PlatformEnum;
using ProgramMain;
using Element = MT5.Model.Element;
using BLL.Engines.Mql5;

namespace BLL.Engines
{

    public class Mql5Engine : EngineBase, iNativeCodeEngineBase
    {
        /// <summary>
        /// Builds a function wrapper from the DTO only to read its prototype text; nothing is
        /// registered in m_elementList.
        /// </summary>
        public static string GetCode(dtoFunction function)
        {
            Mql5Function mqlFunction = new Mql5Function(function);
            return mqlFunction.Prototype;
        }

        #region Initialization

        /// <summary>
        /// Every element to emit, kept unique by Name through Add; its order follows the latest Add
        /// of each name, and GetVariables and GetFunctions write in this order.
        /// </summary>
        List<Mql5Base> m_elementList = new List<Mql5Base>();

        private const int m_maxRecursion = 100;

        /// <summary>
        /// Counts calls of ReGetDependecies within one walk. It only grows during a walk and
        /// GetDependencies resets it to 0 before each top-level dependency, so it limits total
        /// visits per walk, not depth.
        /// </summary>
        private int m_recursion = 0;

        #endregion

        #region Public Methods

        public string TargetLanguage { get { return "MT5"; } }

        public string GetCode(Hashtable itlTable)
        {
            // Externs and system dependencies are registered before parsing, so a same-named
            // element added later while parsing ITL replaces them in Add.
            GetExterns();
            GetDependencies();
            StringBuilder mqlCode = new StringBuilder();

            try
            {
                // ProcessItl must run before any writer: it fills m_elementList, m_includes and
                // m_loopCode, which the writers and the replacements below read.
                ProcessItl(itlTable);
                // This second pass sees functions registered during parsing and pulls in
                // dependencies of those whose Name equals their LibraryFunctionName.
                GetDependencies(true);
                // Defines are appended first, so they come before the includes in the output.
                GetDefines(mqlCode);
                GetManagers(null);
                GetHeader(mqlCode);
                GetIncludes(mqlCode);
                GetDLLs(mqlCode);
                // Variables follow the includes, whose types they may use.
                GetVariables(mqlCode);
                GetInputs(mqlCode);
                GetFunctions(mqlCode);



            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so a failing generation returns no partial code.
                Log(ex);
                throw;
            }

            // Each loop body is spliced in where ParseElement left the "LOOP__" + name marker.
            // Longer names go first, so a name that is a prefix of another does not match inside
            // the longer marker.
            foreach (KeyValuePair<string, string> pair in m_loopCode.OrderByDescending(p => p.Key.Length))
            {
                string key = "LOOP__" + pair.Key;
                mqlCode.Replace(key, pair.Value);
            }

            // OnInit snippets are joined in m_elementList order, each preceded by a newline; when
            // there are none, the marker text stays in the output unchanged.
            string onInitCode = "";
            foreach (Mql5Function f in m_elementList.Where(e => e is Mql5Function))
                if (!string.IsNullOrEmpty(f.OnInitCode))
                    onInitCode += "\n" + f.OnInitCode;
            if (!string.IsNullOrEmpty(onInitCode))
                mqlCode.Replace("// __VTS_ONINIT_CODE__", onInitCode);

            return mqlCode.ToString();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Maps a loop name to its generated body. Dictionary.Add throws on a duplicate loop name,
        /// and ProcessItl logs that and passes it on.
        /// </summary>
        private Dictionary<string, string> m_loopCode = new Dictionary<string, string>();

        /// <summary>
        /// Get Variables Flagged as extern from the sytem.Guid
        /// </summary>
        private void GetExterns()
        {
            using (PlatformDAL<Variable> vDal = new PlatformDAL<Variable>())
            {
                // VarType is compared lower-cased, so Extern or EXTERN also match; ordering by
                // name sets their initial order in m_elementList.
                List<Variable> data = vDal.Table.Where(v => v.VarType.ToLower() == "extern" && v.SystemGuid == Program.SelectedSystemGuid).OrderBy(v => v.Name).ToList();
                {
                    foreach (Variable source in data)
                    {
                        Mql5Variable var = new Mql5Variable(new dtoVariable(source));
                        Add(var);
                    }
                }
            }
        }


        /// <summary>
        /// Include lines in first-seen order; AddInclude skips a line equal to one already stored
        /// once both are trimmed.
        /// </summary>
        private List<string> m_includes = new List<string>();

        private void GetDrawingDependencies()
        {

        }

        /// <summary>
        /// Gathers element GUIDs and registers the elements they name plus their dependency chains.
        /// The full pass takes every element of the selected system and the platform functions
        /// whose name starts with On, plus fnWriteComment. The drawingOnly pass takes only
        /// functions already in m_elementList whose Name equals LibraryFunctionName, both by their
        /// own Guid and by a database lookup on that name.
        /// </summary>
        private void GetDependencies(bool drawingOnly = false)
        {

            string systemGuid = Program.SelectedSystemGuid;
            List<string> guids = new List<string>();
            if (!drawingOnly)
            {
                using (PlatformDAL<Element> eDal = new PlatformDAL<Element>())
                {
                    guids.AddRange(eDal.Table.Where(i => i.SystemGuid == systemGuid).Select(i => i.ElementGuid).ToList());
                }
                using (PlatformDAL<Function> fDal = new PlatformDAL<Function>())
                {
                    guids.AddRange(fDal.Table.Where(i => (i.FunctionTypeType == "function-platform" && i.Name.StartsWith("On")) || i.Name == "fnWriteComment").Select(i => i.ElementGuid).ToList());
                }
            }
            else
            {
                foreach (Mql5Base b in m_elementList)
                {
                    if (b.ElementType == "function")
                    {
                        Mql5Function f = b as Mql5Function;
                        if (f.Name == f.LibraryFunctionName)
                            guids.Add(f.Guid);
                    }
                }

                using (PlatformDAL<Function> fDal = new PlatformDAL<Function>())
                {
                    foreach (string fname in m_elementList.Where(e => e.ElementType == "function").Select(e => e.Name).ToList())
                    {
                        Function function = fDal.Table.Where(f => f.Name == fname && f.Name == f.LibraryFunctionName).FirstOrDefault();
                        if (function != null)
                            guids.Add(function.ElementGuid);
                    }
                }
            }



            using (PlatformDAL<Element> eDal = new PlatformDAL<Element>())
            {
                // Distinct stops a GUID found by both lookups from being processed twice; one GUID
                // can still match several rows, and each row is handled.
                foreach (string guid in guids.Distinct())
                {
                    foreach (Element element in eDal.Table.Where(el => el.ElementGuid == guid).ToList())
                    {
                        if (element is Function)
                        {
                            // In the drawingOnly pass the function is already registered, so only
                            // its return variable and its dependencies are added.
                            if (!drawingOnly)
                                Add(element);
                            Function f = element as Function;
                            // A non-void function gets a global named "_" plus its name. For
                            // example, a double function Foo yields variable _Foo of type double
                            // with value 0. The prefix keeps it from replacing the function itself
                            // in Add, which dedupes by Name.
                            if (f.ReturnType != null && f.ReturnType != "void")
                            {
                                dtoVariable v = new dtoVariable();
                                v.Name = "_" + f.Name;
                                v.DataType = f.ReturnType;
                                v.Value = "0";
                                v.ElementGuid = Guid.NewGuid().ToString();
                                Add(v);
                            }

                        }


                        // Failures while resolving dependencies are logged and swallowed, so one
                        // bad element does not stop the remaining ones.
                        try
                        {
                            foreach (Dependency dep in element.Dependencies)
                            {
                                // A dependency is resolved by GUID first, then by its Name, then
                                // by its Data, each matched against element names after the GUID.
                                Element el = eDal.Table.Where(el1 => el1.ElementGuid == dep.DependencyGuid).FirstOrDefault();
                                if (el == null)
                                    el = eDal.Table.Where(el1 => el1.Name == dep.Name).FirstOrDefault();
                                if (el == null)
                                    el = eDal.Table.Where(el1 => el1.Name == dep.Data).FirstOrDefault();
                                if (el != null)
                                {
                                    // Resetting here gives each top-level dependency its own
                                    // budget of calls.
                                    m_recursion = 0;
                                    ReGetDependecies(eDal, el);
                                }
                                else
                                {
                                    // An unresolved dependency can still describe a variable to
                                    // declare or, when its Name is "include", an include line held
                                    // in Data; other kinds are ignored.
                                    DependencyData d = new DependencyData(new dtoDependency().Set(dep));


                                    if (d.ElementType == "variable")
                                    {
                                        dtoVariable v = new dtoVariable();
                                        v.Name = dep.Name;
                                        v.DataType = d.DataType;
                                        v.Value = d.Value;
                                        v.ElementGuid = Guid.NewGuid().ToString();
                                        Add(v);
                                    }

                                    if (dep.Name == "include")
                                    {
                                        AddInclude(dep.Data);
                                    }


                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex);
                        }
                    }
                }
            }
        }

        private void ReGetDependecies(PlatformDAL<Element> eDal, Element element)
        {
            // The counter is post-incremented, so calls made with it at 0 through 100 proceed.
            // That adds at most 101 elements per walk before the next call logs and returns, which
            // also ends walks over cyclic dependencies.
            if (m_recursion++ > m_maxRecursion)
            {
                Log("ReGetDependecies m_maxRecursion met:" + m_maxRecursion, false);
                return;
            }
            Add(element);
            foreach (Dependency dep in element.Dependencies)
            {
                // Nested dependencies are looked up by Name only, unlike the GUID, Name, Data
                // order used for the first level.
                Element el = eDal.Table.Where(e => e.Name == dep.Name).FirstOrDefault();
                if (el != null)
                {
                    ReGetDependecies(eDal, el);
                }
            }
        }

        private void AddInclude(string mql)
        {
            // Both sides are trimmed for the comparison, but the line is stored as given.
            string exists = m_includes.Where(s => s.Trim() == mql.Trim()).FirstOrDefault();
            if (string.IsNullOrEmpty(exists))
                m_includes.Add(mql);
        }

        public void GetManagers(List<object> list)
        {
        }



        /// <summary>
        /// Private header we add to all Mql5.
        /// Not much to do here. 
        /// </summary>
        /// <param name="mqlCode"></param>
        public void GetHeader(StringBuilder mqlCode)
        {
        }

        /// <summary>
        /// Get include libraries.
        /// </summary>
        /// <param name="mqlCode"></param>
        public void GetIncludes(StringBuilder mqlCode)
        {
            // Each include goes on its own line, in collection order.
            foreach (string s in m_includes)
                mqlCode.Append(s + "\n");
        }

        /// <summary>
        /// Get DLL Libraries
        /// </summary>
        /// <param name="mqlCode"></param>
        public void GetDLLs(StringBuilder mqlCode)
        {
        }

        /// <summary>
        /// MT4 Defines are generally enums or Constants.
        /// </summary>
        /// <param name="mqlCode"></param>
        public void GetDefines(StringBuilder mqlCode)
        {
            // Fixed defines come first; CHART and SYMBOL_CURRENT both expand to NULL.
            mqlCode.Append("#define CHART NULL" + Environment.NewLine);
            mqlCode.Append("#define SYMBOL_CURRENT NULL" + Environment.NewLine);

            List<string> paramGuids = new List<string>();

            using (PlatformDAL<Function> fDal = new PlatformDAL<Function>())
            {
                // Parameter GUIDs are gathered only for registered functions whose database row
                // has Name equal to LibraryFunctionName.
                foreach (string name in m_elementList.Where(e => e.ElementType == "function").Select(e => e.Name).ToList())
                {
                    Function function = fDal.Table.Where(f => f.Name == name && f.Name == f.LibraryFunctionName).FirstOrDefault();
                    if (function != null)
                        paramGuids.AddRange(function.Parameters.Select(p => p.ElementGuid).ToList());
                }
            }

            List<string> enumNames = new List<string>();
            using (PlatformDAL<MT5.Model.Variable> vDal = new PlatformDAL<MT5.Model.Variable>())
            {
                // Enum names come from every parameter variable of the selected system, plus those
                // of the library functions' parameters; the Contains check keeps the list free of
                // duplicates.
                enumNames = vDal.Table.Where(v => v.SystemGuid == Program.SelectedSystemGuid && v.VarType == "parameter" && !string.IsNullOrEmpty(v.EnumName)).Select(v => v.EnumName).Distinct().ToList();
                foreach (string parmGuid in paramGuids)
                {
                    string enumName = vDal.Table.Where(v => v.ElementGuid == parmGuid && !string.IsNullOrEmpty(v.EnumName)).Select(v => v.EnumName).FirstOrDefault();
                    if (!string.IsNullOrEmpty(enumName))
                        if (!enumNames.Contains(enumName))
                            enumNames.Add(enumName);
                }


            }

            using (ConfigDAL<Enumeration> cDal = new ConfigDAL<Enumeration>())
            {
                foreach (string enumName in enumNames)
                {
                    // StartsWith is a prefix match, so enum name ENUM_A also picks up rows named
                    // ENUM_AB. Rows of type metaquotes, in any letter case, are skipped, and
                    // DisplayOrder sets the order within each group.
                    foreach (Enumeration enm in cDal.Table.Where(c => c.Name.StartsWith(enumName) && c.EnumType.ToLower() != "metaquotes").OrderBy(c => c.DisplayOrder))
                    {
                        // Each row becomes "#define Value UserValue"; for example, Value MY_FAST
                        // with UserValue 1 gives "#define MY_FAST 1".
                        mqlCode.Append("#define " + enm.Value + " " + enm.UserValue + Environment.NewLine);
                    }
                }
            }
        }

        /// <summary>
        /// Input Variable Syntax
        /// </summary>
        /// <param name="mqlCode"></param>
        public void GetInputs(StringBuilder mqlCode)
        {
        }

        /// <summary>
        /// Gets Systems Variables
        /// </summary>
        /// <param name="mqlCode"></param>
        public void GetVariables(StringBuilder mqlCode)
        {
            // The cast assumes every element whose ElementType is "variable" is an Mql5Variable.
            foreach (Mql5Variable v in m_elementList.Where(e => e.ElementType == "variable").ToList())
            {
                string line = v.GetDeclaration(m_elementList);
                mqlCode.AppendLine(line);
            }
        }

        /// <summary>
        /// Get Defined Functions.
        /// </summary>
        /// <param name="mqlCode"></param>
        public void GetFunctions(StringBuilder mqlCode)
        {
            // A function with a LibraryFunctionName is written only if no earlier function carried
            // the same library name, while functions without one are always written. For example,
            // with two wrappers named for library fnDraw, the first is written and the second
            // skipped. The name is recorded even when the first had blank code, so later ones with
            // that name are still skipped.
            List<string> libraryNames = new List<string>();
            foreach (Mql5Function f in m_elementList.Where(e => e is Mql5Function).ToList())
            {
                if (string.IsNullOrEmpty(f.LibraryFunctionName) || (!string.IsNullOrEmpty(f.LibraryFunctionName) && !libraryNames.Contains(f.LibraryFunctionName))) 
                    if (!string.IsNullOrWhiteSpace(f.GeneratedCode))
                        mqlCode.AppendLine(f.GeneratedCode);
                if (!string.IsNullOrEmpty(f.LibraryFunctionName))
                    libraryNames.Add(f.LibraryFunctionName);
            }
        }


        private void ProcessItl(Hashtable itlTable)
        {
            // Works in two passes. Every list is parsed first, which registers elements met inside
            // the lines, and only then are loops and enclosing functions built from the parsed
            // lines. Those functions are therefore added last and replace any same-named element
            // registered during parsing.
            Hashtable mqlTable = new Hashtable();
            try
            {
                // Each key describes one function or loop, and its value is the list of ITL lines
                // for its body. Hashtable enumeration order is unspecified, so bodies are not
                // registered in insertion order.
                foreach (DictionaryEntry de in itlTable)
                {
                    MqlList<string> mqlList = new MqlList<string>();
                    foreach (string itl in de.Value as List<string>)
                        ParseItl(itl, ref mqlList);
                    mqlTable.Add(de.Key, mqlList);
                }

                foreach (DictionaryEntry de in mqlTable)
                {
                    ItlData itl = new ItlData().SetDtoElement(de.Key.ToString());

                    if (itl.Element.Type == "loop")
                    {
                        // Blank lines are filtered here because ParseElement appends through
                        // AddRange, which bypasses MqlList's blank-string check.
                        Mql5Loop l = new Mql5Loop(itl.Element, (de.Value as List<string>).Where(s => s.Trim().Length > 0).ToList());
                        // Loop bodies are not registered as elements; their code waits in
                        // m_loopCode for the marker replacement in GetCode.
                        m_loopCode.Add(l.Name, l.Code);
                    }
                    else
                    {
                        Mql5Function f = new Mql5Function(itl.Element, (de.Value as List<string>).Where(s => s.Trim().Length > 0).ToList());
                        Add(f);
                    }
                }


            }
            catch (Exception ex)
            {
                Log(ex);
                throw;
            }

        }

        /// <summary>
        /// Entry lines only place marker comments around an element's block. Other lines dispatch
        /// on Command, compared here with exact case, whereas Entry commands are lower-cased first.
        /// </summary>
        private void ParseItl(string itlLine, ref MqlList<string> mqlList)
        {
            ItlData data = new ItlData(itlLine);
            if (data.Entry)
            {
                if (data.Element != null)
                {
                    if (data.Command.ToLower() == "begin")
                        mqlList.Add("//__VTS_" + data.Element.Name.ToUpper() + "_START__" + Environment.NewLine);
                    if (data.Command.ToLower() == "terminate")
                    {
                        // The end marker goes before the last line already in the list, so [A, B]
                        // becomes [A, END, B]; an empty list gets no end marker.
                        int i = mqlList.Count;
                        if (i > 0)
                            mqlList.Insert(i - 1, "//__VTS_" + data.Element.Name.ToUpper() + "_END__" + Environment.NewLine);
                    }
                }
            }
            else
            {
                switch (data.Command)
                {
                    case "begin":
                        ParseBegin(data, ref mqlList);
                        break;
                    case "terminate":
                        ParseTerminate(data, ref mqlList);
                        break;
                    default:
                        {
                            Log("Malformed ITL, command not found: " + data.Command, false);
                        }
                        break;
                }
            }
        }

        private void ParseBegin(ItlData itlData, ref MqlList<string> mqlList)
        {
            string mql = string.Empty;

            switch (itlData.Type)
            {
                case "element":
                    ParseElement(itlData, ref mqlList);
                    break;
                case "link":
                    {
                        break;
                    }
                case "row":
                    {
                        mql = Mql5Branch.GetMqlRow(itlData.RowType, itlData.Command);
                        break;
                    }
                default:
                    {
                        Log(_T("Malformed ITL, type not found") + ": " + itlData.Type, false);
                        break;
                    }
            }
            // Only the row case produces text here. The element case writes its lines inside
            // ParseElement, and the empty string added afterwards is dropped by MqlList.Add.
            mqlList.Add(mql);
        }

        private void ParseTerminate(ItlData itlData, ref MqlList<string> mqlList)
        {
            string mql = string.Empty;

            // Terminating an element or a link adds nothing; only rows yield closing text from
            // GetMqlRow.
            switch (itlData.Type)
            {
                case "element":
                    break;
                case "link":
                    {
                        break;
                    }
                case "row":
                    {
                        mql = Mql5Branch.GetMqlRow(itlData.RowType, itlData.Command);
                        break;
                    }
                default:
                    {
                        Log(_T("Malformed ITL, type not found") + ": " + itlData.Type, false);
                        break;
                    }
            }
            mqlList.Add(mql);
        }

        /// <summary>
        /// Wraps the element's own text in the message prefix and suffix, registers any element it
        /// creates, and appends the result split on newlines. With a null Element the split yields
        /// one empty string, which is kept because AddRange skips MqlList's filter.
        /// </summary>
        private void ParseElement(ItlData itlData, ref MqlList<string> mqlList)
        {
            string mql = string.Empty;
            if (itlData.Element != null)
            {
                Mql5Message eMessage = new Mql5Message(itlData.Element);
                mql += eMessage.MqlPre;

                switch (itlData.Element.Type)
                {
                    case "start":
                        // Only the start element's comment is read here: each line beginning with
                        // #include, in any case, is stored trimmed and directly in m_includes,
                        // without AddInclude's duplicate check.
                        if (!string.IsNullOrWhiteSpace(itlData.Element.Comment))
                        {
                            string[] lines = itlData.Element.Comment.Split('\n');
                            foreach (string line in lines)
                            {
                                if (line.Trim().ToLower().StartsWith("#include"))
                                    m_includes.Add(line.Trim());
                            }

                        }

                        break;
                    case "variable":
                        // Parameter variables produce no text and are not registered here.
                        if ((itlData.Element as dtoVariable).VarType.ToLower() != "parameter")
                        {
                            Mql5Variable var = new Mql5Variable(itlData.Element);
                            mql += var.Call;
                            Add(var);
                        }
                        break;
                    case "end":
                        {
                            Mql5End end = new Mql5End(itlData.Element);
                            mql += end.Call;
                            break;
                        }
                    case "branch":
                    case "logic":
                        Mql5Branch branch = new Mql5Branch(itlData.Element);
                        mql += branch.Call;
                        break;
                    case "system":
                    case "function":
                    case "function-drawing":
                    case "function-mql":
                    case "function-platform":
                    case "function-icustom":
                        {
                            Mql5Function function = new Mql5Function(itlData.Element);
                            
                            Add(function);
                            mql += function.Call;

                            // Non-void functions also register their return variable, and
                            // indicator functions add their handle and buffer variables as well.
                            if (function.ReturnVariable.DataType.ToLower() != "void")
                            {
                                if (function.IsIndicator)
                                {
                                    Add(function.ReturnVariable);
                                    Add(function.HandleVariable);
                                    Add(function.GetBufferVariable);
                                }
                                else
                                { 
                                    Add(function.ReturnVariable);

                                }
                            }
                                

                            break;
                        }
                    case "loop":
                        {
                            Mql5Loop loop = new Mql5Loop(itlData.Element);
                            Add(loop);
                            // Only a marker is emitted here; once all code is written, GetCode
                            // replaces "LOOP__" plus the name with the body built in ProcessItl.
                            mql += "LOOP__" + loop.Name;
                            break;
                        }
                    default:
                        // Any other type is looked up among registered extensions; an unknown type
                        // adds only the message text.
                        if (ExtensionService.Contains(itlData.Element.Type))
                        {
                            ExtensionInterfaces.INativeCode ext = ExtensionService.Get<ExtensionInterfaces.INativeCode>(itlData.Element.Type);
                            if (ext != null)
                            {
                                mql += ext.Call;
                            }
                        }
                        break;
                }
                mql += eMessage.MqlPost;
            }
            mqlList.AddRange(mql.Split('\n'));
        }

        /// <summary>
        /// Normalizes a wrapper, a DTO or a model entity into an Mql5Base wrapper, copying model
        /// entities to DTOs through Set first; an object of any other type is ignored.
        /// </summary>
        private void Add(object element)
        {
            Mql5Base mql4Element = null;
            if (element is Mql5Base)
            {
                mql4Element = element as Mql5Base;
            }
            else if (element is dtoElement)
            {
                if (element is dtoVariable)
                {
                    mql4Element = new Mql5Variable(element as dtoVariable);
                }
                else if (element is dtoFunction)
                {
                    mql4Element = new Mql5Function(element as dtoFunction);
                }
                else
                {
                    mql4Element = new Mql5Base(element as dtoElement);
                }
            }
            else if (element is MT5.Model.Element)
            {
                if (element is MT5.Model.Variable)
                {
                    mql4Element = new Mql5Variable(new dtoVariable().Set(element as MT5.Model.Variable));
                }
                else if (element is MT5.Model.Function)
                {
                    mql4Element = new Mql5Function(new dtoFunction().Set(element as MT5.Model.Function));
                }
                else
                {
                    mql4Element = new Mql5Base(new dtoElement("").Set(element as MT5.Model.Element));
                }

            }

            if (mql4Element != null)
            {
                // Names are unique: an element with the same name is removed and the new one
                // appended, so the latest wins and moves to the end. For example, adding X, Y, X
                // leaves [Y, X].
                Mql5Base exists = m_elementList.Where(f => f.Name == mql4Element.Name).FirstOrDefault();
                if (exists != null)
                    m_elementList.Remove(exists);
                m_elementList.Add(mql4Element);
            }
        }

        /// <summary>
        /// Both overloads route each item through Add, so the same name rule applies.
        /// </summary>
        private void AddRange(List<Mql5Base> elements)
        {
            foreach (Mql5Base e in elements)
                Add(e);
        }

        private void AddRange(List<dtoElement> elements)
        {
            foreach (dtoElement e in elements)
                Add(e);
        }


        #endregion
    }

    /// <summary>
    /// List whose Add drops empty or whitespace-only strings. Add hides the base method rather than
    /// overriding it, so the check only applies through an MqlList reference, and AddRange and
    /// Insert bypass it. A null string fails the "is string" test and is still added.
    /// </summary>
    public class MqlList<T> : List<T>
    {
        public new void Add(T t)
        {
            if (t is string)
            {
                string s = t as string;
                if (string.IsNullOrWhiteSpace(s))
                    return;
            }
            base.Add(t);
        }
    }
}
