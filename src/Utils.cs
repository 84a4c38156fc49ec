/*
 * Static helpers that sit between the UI's uxDto objects and the stores. Configuration tables
 * (options, panels, commands, localized help) are read through ConfigDAL and mapped with the
 * shared Program.Mapper. Platform elements, functions, variables and managers are looked up,
 * upserted by ElementGuid or deleted through PlatformDAL. Each data call opens its own short-lived
 * context and saves before disposing it, so an entity is not carried from one context into
 * another. Functions and systems also arrive from JSON files and archives, which feed the same
 * Save overloads. Translation by _T depends on BuildLanguageTables having filled the static table
 * first.
 */
using Shell.Classes.Tree;
using System;
using UxDto;
using MT5.ImportTools;
using MT5.Model;
using MT5.Sql;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using PlatformEnum;
using System.Configuration;
using BLL.Engines;
using ProgramMain;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Diagnostics;
using BLL.Engines.Mql5;
using System.Deployment.Application;

namespace BLL
{
    /// <summary>
    /// Holds only three static fields: the translation table, the counter used by GetNextName, and
    /// the cache of names GetNextName has handed out in this process.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// A fresh Options object is made on each call, so nothing is cached here and each read
        /// goes through Options.GetValue.
        /// </summary>
        public static string GetOptionValue(string name)
        {
            Options o = new Options();
            return o.GetValue(name);
        }

        /// <summary>
        /// setDefault is passed straight through to Options.SetValue; this helper adds no logic of
        /// its own.
        /// </summary>
        public static void SetOptionValue(string name,string value,bool setDefault=false)
        {
            Options o = new Options();
            o.SetValue(name,value,setDefault);
        }

        /// <summary>
        /// The stored option is fetched and then mapped into the UI type with the shared mapper.
        /// </summary>
        public static uxDtoOption GetOption(string name)
        {
            Options o = new Options();
            uxDtoOption ux = Program.Mapper.Map<uxDtoOption>(o.Get(name));
            return ux;
        }

        /// <summary>
        /// Mapping runs the other way from GetOption: the UI option becomes a dtoOption before
        /// Options.Save stores it.
        /// </summary>
        public static void SetOption(uxDtoOption option)
        {
            Options o = new Options();
            dtoOption t = Program.Mapper.Map<dtoOption>(option);
            o.Save(t);
        }

        /// <summary>
        /// The list is mapped in one call and each option is then saved on its own, so an exception
        /// part-way through leaves the earlier ones stored.
        /// </summary>
        public static void SetOptions(List<uxDtoOption> options)
        {
            Options o = new Options();
            List<dtoOption> update = Program.Mapper.Map<List<dtoOption>>(options);
            foreach (dtoOption op in update)
                o.Save(op);
        }

        /// <summary>
        /// A new array is built on every read, so a caller that changes the returned array does not
        /// change what later callers see.
        /// </summary>
        public static string[] ParameterCategories
        {
            get
            {
                return new string[] { "parameter", "advanced" };
            }
        }

        /// <summary>
        /// All panel rows are read into memory and mapped while the context is open, so the
        /// returned list does not depend on the disposed context.
        /// </summary>
        public static List<uxDtoPanel> GetPanels()
        {
            List<uxDtoPanel> uxpanels = new List<uxDtoPanel>();
            using (ConfigDAL<MT5.Model.Panel> dal = new ConfigDAL<MT5.Model.Panel>())
            {
                IEnumerable<MT5.Model.Panel> panels = dal.Table.ToList<MT5.Model.Panel>();

                uxpanels = Program.Mapper.Map<List<uxDtoPanel>>(panels);
            }
            return uxpanels;
        }

        /// <summary>
        /// Same pattern as GetPanels: every tree view row is loaded, then mapped while the context
        /// is still open.
        /// </summary>
        public static List<uxDtoTreeView> GetTreeViews()
        {
            List<uxDtoTreeView> uxtreeviews = new List<uxDtoTreeView>();
            using (ConfigDAL<MT5.Model.TreeView> dal = new ConfigDAL<MT5.Model.TreeView>())
            {
                IEnumerable<MT5.Model.TreeView> treeviews = dal.Table.ToList<MT5.Model.TreeView>();
                uxtreeviews = Program.Mapper.Map<List<uxDtoTreeView>>(treeviews);
            }
            return uxtreeviews;
        }


        /// <summary>
        /// Loads every drawing pad node without filtering or ordering and maps the whole list in
        /// one call.
        /// </summary>
        public static List<uxDtoDrawingPadNode> GetDrawingPadNodes()
        {
            List<uxDtoDrawingPadNode> uxDrawingPadNodes = new List<uxDtoDrawingPadNode>();
            using (ConfigDAL<DrawingPadNode> dal = new ConfigDAL<DrawingPadNode>())
            {
                var nodes = dal.Table.ToList();
                uxDrawingPadNodes = Program.Mapper.Map<List<uxDtoDrawingPadNode>>(nodes);
            }

            return uxDrawingPadNodes;
        }

        /// <summary>
        /// Companion to GetDrawingPadNodes for the row table; no filter or ordering is applied.
        /// </summary>
        public static List<uxDtoDrawingPadNodeRow> GetDrawingPadNodeRows()
        {
            List<uxDtoDrawingPadNodeRow> uxrows = new List<uxDtoDrawingPadNodeRow>();
            using (ConfigDAL<DrawingPadNodeRow> dal = new ConfigDAL<DrawingPadNodeRow>())
            {
                var nodes = dal.Table.ToList();
                uxrows = Program.Mapper.Map<List<uxDtoDrawingPadNodeRow>>(nodes);
            }

            return uxrows;
        }


        /// <summary>
        /// Returns only entries whose Lang equals Program.Culture, sorted by DisplayOrder. The
        /// fields are copied by hand instead of through the mapper.
        /// </summary>
        public static List<uxDtoHowTo> GetHowTos()
        {
            List<uxDtoHowTo> uxHowTos = new List<uxDtoHowTo>();

            List<HowTo> howTos;

            using (ConfigDAL<HowTo> dal = new ConfigDAL<HowTo>())
            {
                // Filtering and ordering run in the query, so a culture with no rows yields an
                // empty list.
                howTos = dal.Table.Where(h => h.Lang == Program.Culture).OrderBy(h => h.DisplayOrder).ToList();

                foreach (HowTo ht in howTos)
                {
                    uxHowTos.Add(new uxDtoHowTo()
                    {
                        Title = ht.Title,
                        Tag = ht.Tag,
                        ToolTip = ht.ToolTip,
                        Type = ht.Type,
                        Link = ht.Link,
                        HelpLink = ht.HelpLink,
                        DisplayOrder = ht.DisplayOrder,
                        Image = ht.Image,
                        Lang = ht.Lang,
                    }
                        );
                }
            }

            return uxHowTos;
        }


        /// <summary>
        /// Like GetHowTos but with no ordering, so icons come back in whatever order the store
        /// gives.
        /// </summary>
        public static List<uxDtoWelcomeIcon> GetWelcomeIcons()
        {
            List<uxDtoWelcomeIcon> ux = new List<uxDtoWelcomeIcon>();

            IEnumerable<WelcomeIcon> icons;

            using (ConfigDAL<WelcomeIcon> dal = new ConfigDAL<WelcomeIcon>())
            {
                icons = dal.Table.Where(i => i.Lang == Program.Culture).ToList();

                foreach (WelcomeIcon ic in icons)
                {
                    ux.Add
                    (
                        new uxDtoWelcomeIcon()
                        {
                            IconType = ic.IconType,
                            DisplayName = ic.DisplayName,
                            Name = ic.Name,
                            Image = ic.Image,
                            IconText = ic.IconText,
                            ToolTipCaption = ic.ToolTipCaption,
                            ToolTipText = ic.ToolTipText,
                            Position = ic.Position,
                            SystemType = ic.SystemType,
                            ElementGuid = ic.ElementGuid,
                            Lang = ic.Lang,
                        });
                }
            }

            return ux;
        }

        /// <summary>
        /// A blank or whitespace culture returns every command in all languages. Any other value
        /// keeps only rows with exactly that Lang; for example, "de" keeps only rows tagged "de".
        /// </summary>
        public static List<uxDtoCommand> GetCommands(string culture = "")
        {
            List<uxDtoCommand> uxcommands = null;
            using (ConfigDAL<Command> dal = new ConfigDAL<Command>())
            {
                var coms = dal.Table.ToList();
                if (!string.IsNullOrWhiteSpace(culture))
                {
                    // The unfiltered list from the line above is replaced by a second query, so
                    // the culture filter takes effect whenever a culture is given.
                    coms = dal.Table.Where(i => i.Lang == culture).ToList();
                }
                uxcommands = Program.Mapper.Map<List<uxDtoCommand>>(coms);
            }

            return uxcommands;
        }

        /// <summary>
        /// Same culture rule as GetCommands, applied to the context table.
        /// </summary>
        public static List<uxDtoContext> GetContexts(string culture = "")
        {
            List<uxDtoContext> uxcontexts = null;
            using (ConfigDAL<MT5.Model.Context> dal = new ConfigDAL<MT5.Model.Context>())
            {
                var contexts = dal.Table.ToList();
                if (!string.IsNullOrWhiteSpace(culture))
                {
                    contexts = dal.Table.Where(i => i.Lang == culture).ToList();
                }
                uxcontexts = Program.Mapper.Map<List<uxDtoContext>>(contexts);
            }

            return uxcontexts;
        }

        /// <summary>
        /// Same culture rule as GetCommands, applied to the toolbox table.
        /// </summary>
        public static List<uxDtoToolBox> GetToolBox(string culture = "")
        {
            List<uxDtoToolBox> uxtoolBox = null;
            using (ConfigDAL<MT5.Model.ToolBox> dal = new ConfigDAL<MT5.Model.ToolBox>())
            {
                var toolBox = dal.Table.ToList();
                if (!string.IsNullOrWhiteSpace(culture))
                {
                    toolBox = dal.Table.Where(i => i.Lang == culture).ToList();
                }
                uxtoolBox = Program.Mapper.Map<List<uxDtoToolBox>>(toolBox);
            }

            return uxtoolBox;
        }


        /// <summary>
        /// The target is replaced by a new mapped object, which is why it is passed by ref;
        /// afterwards the caller's variable points at the new instance.
        /// </summary>
        public static void Set(Function source, ref uxDtoFunction target)
        {
            target = Program.Mapper.Map<uxDtoFunction>(source);
        }

        /// <summary>
        /// Same as the Function overload: the ref target receives a new mapped instance.
        /// </summary>
        public static void Set(Element source, ref uxDtoElement target)
        {
            target = Program.Mapper.Map<uxDtoElement>(source);
        }

        /// <summary>
        /// Unlike the mapper overloads, this copies onto the existing target. The target must
        /// therefore already be non-null, and the option's DisplayOrder must have a value.
        /// </summary>
        public static void Set(UserOption option, ref uxDtoOption target)
        {
            target.Name = option.Name;
            target.DisplayName = option.DisplayName;
            target.Category = option.Category;
            target.DataType = option.DataType;
            target.Value = option.Value;
            target.EnumType = option.EnumType;
            target.Icon = option.Icon;
            // DisplayOrder is nullable in the source, and .Value throws when it is empty.
            target.DisplayOrder = option.DisplayOrder.Value;
            target.Lang = option.Lang;
            target.ToolTip = option.ToolTip;
            target.DefaultValue = option.DefaultValue;
        }

        /// <summary>
        /// Copies field by field onto an existing target, with the same non-null and DisplayOrder
        /// requirements as the option overload.
        /// </summary>
        public static void Set(MT5.Model.TreeView source, ref uxDtoTreeView target)
        {
            target.GroupName = source.GroupName;
            target.MenuNames = source.MenuNames;
            target.ImageName = source.ImageName;
            target.DisplayOrder = source.DisplayOrder.Value;
            target.ToolTip = source.ToolTip;
            target.Lang = source.Lang;
            target.NonDisplayName = source.NonDisplayName;
        }

        /// <summary>
        /// Prepares a function for another system without saving it. The function gets a fresh
        /// guid, its parameters are pointed at that guid and each gets its own new guid, and its
        /// display info is rebuilt. Unlike the element overload, it does not return early when the
        /// function already belongs to the system.
        /// </summary>
        public static void SaveAsToSystem(ref uxDtoFunction function, uxDtoElement system, string treeName, string menu, int iconIndex)
        {
            string guid = System.Guid.NewGuid().ToString();
            // The upcast only changes the static type: uxelement and function are the same object,
            // so UpdateGuid and the later assignments change the caller's function.
            uxDtoElement uxelement = function;
            UpdateGuid(ref uxelement, guid);
            if (function.Parameters != null)
            {
                // All is used to visit every parameter; the lambda returns true each time, so the
                // scan does not stop early.
                function.Parameters.All(e =>
                {
                    e.FunctionParameterGuid = guid;
                    return true;
                });
                // Parameters take the new function guid as their link, then a separate guid of
                // their own. For example, a function re-keyed to G has parameters with
                // FunctionParameterGuid G and fresh ElementGuids.
                foreach (uxDtoVariable p in function.Parameters)
                    p.ElementGuid = System.Guid.NewGuid().ToString();
            }
            // After re-keying, the copy is editable, owned by "user", and tied to the target
            // system by both name and guid.
            uxelement.bReadOnly = false;
            uxelement.Author = "user";
            uxelement.SystemName = system.Name;
            uxelement.SystemGuid = system.ElementGuid;
            SetDisplayInfo(ref uxelement, system.Name, treeName, menu, iconIndex);
        }

        /// <summary>
        /// Upcasts the logic and reuses the element overload, so the same object is changed in
        /// place.
        /// </summary>
        public static void SaveAsToSystem(ref uxDtoLogic logic, uxDtoElement system, string treeName, string menu, int iconIndex)
        {
            uxDtoElement uxelement = logic;
            SaveAsToSystem(ref uxelement, system, treeName, menu, iconIndex);
        }

        /// <summary>
        /// Loop counterpart of the logic overload; the caller's loop object is changed in place.
        /// </summary>
        public static void SaveAsToSystem(ref uxDtoLoop loop, uxDtoElement system, string treeName, string menu, int iconIndex)
        {
            uxDtoElement uxelement = loop;
            SaveAsToSystem(ref uxelement, system, treeName, menu,iconIndex);
        }


        /// <summary>
        /// Variable counterpart of the logic overload; the caller's variable object is changed in
        /// place.
        /// </summary>
        public static void SaveAsToSystem(ref uxDtoVariable variable, uxDtoElement system, string treeName, string menu, int iconIndex)
        {
            uxDtoElement uxelement = variable;
            SaveAsToSystem(ref uxelement, system, treeName, menu, iconIndex);
        }

        /// <summary>
        /// Re-keys an element into a system unless it already belongs there by name; in that case
        /// nothing changes, including the guid. Nothing is written to the store.
        /// </summary>
        public static void SaveAsToSystem(ref uxDtoElement element, uxDtoElement system, string treeName, string menu,int iconIndex)
        {
            // An element with no SystemName is always re-keyed, since there is nothing to compare.
            if (!string.IsNullOrEmpty(element.SystemName))
            {
                if (system.Name == element.SystemName)
                    return;
            }

            UpdateGuid(ref element, System.Guid.NewGuid().ToString());
            element.bReadOnly = false;
            element.SystemName = system.Name;
            element.SystemGuid = system.ElementGuid;
            element.Author = "user";
            SetDisplayInfo(ref element, system.Name, treeName, menu,iconIndex);
        }
                
        /// <summary>
        /// A null value makes .Value throw, and the catch turns that into false. Otherwise zero
        /// gives false and any other number gives true; for example, 2 gives true.
        /// </summary>
        public static bool Convert(int? value)
        {
            bool b;
            try
            {
                b = System.Convert.ToBoolean(value.Value);
            }
            catch (Exception)
            {
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Decimal version of the int rule: null or 0m gives false, and any non-zero value such as
        /// 0.5m gives true.
        /// </summary>
        public static bool Convert(decimal? value)
        {
            bool b;
            try
            {
                b = System.Convert.ToBoolean(value.Value);
            }
            catch (Exception)
            {
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Only text that Convert.ToBoolean accepts, such as "true" or "False", is parsed. "1",
        /// "yes" or any other text throws FormatException and becomes false.
        /// </summary>
        public static bool Convert(string value)
        {
            bool b;
            try
            {
                b = System.Convert.ToBoolean(value);                
            }
            catch (Exception)
            {
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Maps true to 1 and false to 0.
        /// </summary>
        public static int Convert(bool value)
        {
            int b;
            try
            {
                b = System.Convert.ToInt32(value);
            }
            catch (Exception)
            {
                b = 0;
            }
            return b;
        }

        /// <summary>
        /// Maps the data-layer function into the UI type and reuses the uxDtoFunction upsert, so
        /// both entry points behave the same.
        /// </summary>
        public static bool Save(dtoFunction dtoFunc)
        {
            uxDtoFunction uxf = Program.Mapper.Map<uxDtoFunction>(dtoFunc);
            return Save(uxf);
        }

        /// <summary>
        /// Upserts a function by ElementGuid: an existing row is updated in place, otherwise a new
        /// one is added, and the save happens before the context closes. A second context then
        /// removes every variable whose FunctionParameterGuid equals the marker value in the query.
        /// Returns true whenever no exception escapes.
        /// </summary>
        public static bool Save(uxDtoFunction dtoFunc)
        {
            Function function;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                // The lookup and the update share one context, so SaveChanges writes the changes
                // to the tracked row without a separate attach.
                function = dal.Table.Where(el => el.ElementGuid == dtoFunc.ElementGuid).FirstOrDefault();
                if (function != null)
                {
                    function.Set(dtoFunc);
                }
                else
                {
                    function = new Function();
                    function.Set(dtoFunc);
                    dal.Table.Add(function);
                }
                dal.SaveChanges();
            }
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                // Marker rows are loaded and removed one by one in the same context, then saved
                // together.
                var list = dal.Table.Where(v => v.FunctionParameterGuid == "_666_").ToList();
                foreach(Variable var in list)
                {
                    dal.Table.Remove(var);
                }
                dal.SaveChanges();
            }

            return true;
        }

        /// <summary>
        /// Upserts a variable by ElementGuid. A new row starts with an empty Offset and Tag and
        /// FunctionParameterGuid "0", before Set copies in the dto's values.
        /// </summary>
        public static bool Save(uxDtoVariable dtoVariable)
        {
            Variable v;
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                v = dal.Table.Where(el => el.ElementGuid == dtoVariable.ElementGuid).FirstOrDefault();
                if (v != null)
                {
                    v.Set(dtoVariable,false);
                }
                else
                {
                    v = new Variable() { Offset = new Offset(), Tag = new Tag(), FunctionParameterGuid = "0" };
                    v.Set(dtoVariable,false);
                    dal.Table.Add(v);
                }
                dal.SaveChanges();
            }
          
            return true;
        }

        /// <summary>
        /// Logic is stored in the Element table, using the same upsert-by-guid pattern as the
        /// variable overload with no extra cleanup.
        /// </summary>
        public static bool Save(uxDtoLogic dtoLogic)
        {
            Element el;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                el = dal.Table.Where(el1 => el1.ElementGuid == dtoLogic.ElementGuid).FirstOrDefault();
                if (el != null)
                {
                    el.Set(dtoLogic,false);
                }
                else
                {
                    el = new Element();
                    el.Set(dtoLogic,false);
                    dal.Table.Add(el);
                }
                dal.SaveChanges();
            }
            return true;
        }

        /// <summary>
        /// Generic element upsert, the same as the logic overload but taking the base dto type.
        /// </summary>
        public static bool Save(uxDtoElement dtoElement)
        {
            Element el;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                el = dal.Table.Where(el1 => el1.ElementGuid == dtoElement.ElementGuid).FirstOrDefault();
                if (el != null)
                {
                    el.Set(dtoElement,false);
                }
                else
                {
                   el = new Element();
                    el.Set(dtoElement,false);
                    dal.Table.Add(el);
                }
                dal.SaveChanges();
            }
            return true;
        }

        /// <summary>
        /// Managers are upserted through the mapper instead of Set. An existing row is updated in
        /// place; a missing one is created from the dto and added.
        /// </summary>
        public static bool Save(uxDtoManager dtoManager)
        {
            Manager el;
            using (PlatformDAL<Manager> dal = new PlatformDAL<Manager>())
            {
                el = dal.Table.Where(el1 => el1.ElementGuid == dtoManager.ElementGuid).FirstOrDefault();
                if (el != null)
                {
                    // The dto is mapped onto the tracked row, so SaveChanges writes the update.
                    Program.Mapper.Map(dtoManager, el);
                }
                else
                {
                    // A new Manager is created by the mapper only when no row has this guid.
                    el = Program.Mapper.Map<Manager>(dtoManager);
                    dal.Table.Add(el);
                }
                dal.SaveChanges();
            }
            return true;
        }

        //system saves a function must 1. Save the function  2. Save metadata
        public static bool SaveFunction(ref uxDtoFunction dtoFunc)
        {
            // A system's function is replaced rather than updated. A match on name and system name
            // keeps its guid, the old row is deleted through DeleteElement, and a fresh row is
            // inserted under that guid. For example, saving "OnTick" into "sys1" when it already
            // exists as G deletes G with its parameters and dependencies, then inserts the new row
            // as G, so references by guid still resolve. Without a match, a new guid is used.
            bool found = false;
            string name = dtoFunc.Name;
            string systemName = dtoFunc.SystemName;
            string guid = Guid.NewGuid().ToString();

            // see if exist
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                // Name and system name are compared exactly here, unlike the lower-cased lookups
                // in GetFunctionByName.
                Function function = dal.Table.Where(el => el.Name == name && el.SystemName == systemName).FirstOrDefault();
                if (function != null)
                {
                    guid = function.ElementGuid;
                    found = true;
                }
            }

            // if exists delete it
            if (found)
            {
                // A bare dto carrying only the guid is enough, since DeleteElement picks the table
                // by the dto's type and matches on ElementGuid.
                var unx = new uxDtoFunction() { ElementGuid = guid };
                DeleteElement(unx);
            }

            //save new function
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                var f = new Function();
                f.Set(dtoFunc);
                // The guid is set after Set, so it overrides whatever guid the incoming dto
                // carried.
                f.ElementGuid = guid;
                dal.Table.Add(f);
                dal.SaveChanges();
                // The ref parameter is replaced with the mapped saved row, so the caller sees the
                // stored state.
                dtoFunc = Program.Mapper.Map<uxDtoFunction>(f);
            }

            
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                // Same marker cleanup as the Save overload for functions.
                var list = dal.Table.Where(v => v.FunctionParameterGuid == "_666_").ToList();
                foreach (Variable var in list)
                {
                    dal.Table.Remove(var);
                }
                dal.SaveChanges();
            }

            return true;
        }

        /// <summary>
        /// Copies a directory tree recursively, creating the target as needed and overwriting files
        /// of the same name.
        /// </summary>
        public static void Copy(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);
            CopyAll(diSource, diTarget);
        }

        /// <summary>
        /// Files at this level are copied first; then each subdirectory is created in the target
        /// and processed in turn.
        /// </summary>
        private static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (Directory.Exists(target.FullName) == false)
            {
                Directory.CreateDirectory(target.FullName);
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                string targetFilePath = Path.Combine(target.FullName, fi.Name);
                fi.CopyTo(targetFilePath, true);
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory also succeeds when the folder already exists, returning it.
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                // A target folder named "database", in any letter case, that already holds files
                // is left alone unless OverWriteDataBase returns true. An empty one is always
                // filled. Only files directly inside that folder are counted.
                if (nextTargetSubDir.Name.ToLower() == "database")
                {
                    // if target contains database, check for override
                    if (nextTargetSubDir.GetFiles().Count() != 0)
                    {
                        // is override on
                        if (!OverWriteDataBase())
                            continue;
                    }
                }
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Returns file names only, without paths, from the folder and all its subfolders; the same
        /// name in two folders appears twice.
        /// </summary>
        public static List<string> GetAllFiles(string sourceDirectory)
        {
            List<string> list = new List<string>();
            
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            GetAll(diSource, ref list);
            return list;
        }

        /// <summary>
        /// Depth-first: a folder's own files are added before those of its subfolders.
        /// </summary>
        private static void GetAll(DirectoryInfo source, ref List<string> list)
        {
            foreach (FileInfo fi in source.GetFiles())
                list.Add(fi.Name);

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                GetAll(diSourceSubDir, ref list);
            }
        }

        /// <summary>
        /// Synchronises a list of UI variables with the store. Unknown ones are added, stored ones
        /// flagged DeleteFromModel are removed, and the rest have their changed fields copied.
        /// Everything is saved once at the end, so an exception before that leaves the store
        /// untouched.
        /// </summary>
        public static void UpdateExterns(List<uxDtoVariable> uxInputs)
        {
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                foreach (uxDtoVariable var in uxInputs)
                {
                    // The match uses Name and SystemGuid rather than ElementGuid, so a variable is
                    // identified by its name within its system.
                    Variable v = (from vx in dal.Table where vx.Name == var.Name && vx.SystemGuid == var.SystemGuid select vx).FirstOrDefault();
                    if (v == null)
                    {
                        v = new Variable().Set(var,false);
                        dal.Table.Add(v);
                    }
                    else
                    {
                        // The delete flag is only consulted when a stored row was found.
                        if (var.DeleteFromModel == true)
                            dal.Table.Remove(v);
                        else
                        {
                            if (var.Name != v.Name)
                                v.Name = var.Name;

                            if (var.Value != v.Value)
                                v.Value = var.Value;

                            if (var.DefaultValue != v.DefaultValue)
                                v.DefaultValue = var.DefaultValue;

                            if (var.DataType != v.DataType)
                                v.DataType = var.DataType;

                            // The flags are stored as lower-case text, so the dto's bool is
                            // rendered as "true" or "false" before both the comparison and the
                            // assignment.
                            if (var.bOnInputList.ToString().ToLower() != v.bOnInputList.ToLower())
                                v.bOnInputList = var.bOnInputList.ToString().ToLower();

                            if (var.bOnOpenTradeList.ToString().ToLower() != v.bOnOpenTradeList.ToLower())
                                v.bOnOpenTradeList = var.bOnOpenTradeList.ToString().ToLower();

                        }
                    }
                }
                dal.SaveChanges();
            }
        }

        /// <summary>
        /// Returns only variables with VarType "extern" for the given system, mapped one at a time.
        /// </summary>
        public static List<uxDtoVariable> GetExterns(string systemGuid)
        {
            List<uxDtoVariable> uxlst = new List<uxDtoVariable>();
            List<Variable> lst;
            uxDtoVariable uxv;
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                lst = dal.Table.Where(v => v.VarType == "extern" && v.SystemGuid == systemGuid		).ToList();
                foreach (Variable v in lst)
                {
                    uxv = Program.Mapper.Map<uxDtoVariable>(v);
                    uxlst.Add(uxv);
                }
            }

            return uxlst;
        }

        /// <summary>
        /// Lookups run in a fixed order: function, variable, logic, loop, element. The first match
        /// wins, so a guid present in both Element and Function resolves to whichever comes first.
        /// </summary>
        public static uxDtoElement GetUxElement(string guid)
        {
            // Each typed lookup is tried in turn, and the method returns as soon as one finds the
            // guid.
            uxDtoFunction function = GetSystem(guid);
            if (function != null)
                return function;

            uxDtoVariable variable = GetVariable(guid);
            if (variable != null)
                return variable;

            // GetUxLogic reads the Element table and GetUxLoop reads the Function table, the same
            // tables used by the last and first steps.
            uxDtoLogic logic = GetUxLogic(guid);
            if (logic != null)
                return logic;
            
            uxDtoLoop loop = GetUxLoop(guid);
            if (loop != null)
                return loop;
                       

            uxDtoElement element = default(uxDtoElement);
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                var el = (from d in dal.Table where d.ElementGuid == guid select d).FirstOrDefault();
                element = Program.Mapper.Map<uxDtoElement>(el);
            }

            if (element != null)
                return element;


            // Null means none of the lookups found the guid.
            return null;
        }

        /// <summary>
        /// Looks in the Element table by guid and maps the row into a logic dto.
        /// </summary>
        public static uxDtoLogic GetUxLogic(string guid)
        {
            uxDtoLogic logic = null;

            Element el;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                el = (from d in dal.Table where d.ElementGuid == guid select d).FirstOrDefault();
                logic = Program.Mapper.Map<uxDtoLogic>(el);
            }

            return logic;
        }

        /// <summary>
        /// Loops are read from the Function table by guid and mapped into a loop dto.
        /// </summary>
        public static uxDtoLoop GetUxLoop(string guid)
        {
            uxDtoLoop loop = null;

            Function f;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                f = (from d in dal.Table where d.ElementGuid == guid select d).FirstOrDefault();
                loop = Program.Mapper.Map<uxDtoLoop>(f);
            }

            return loop;
        }

        /// <summary>
        /// Looks up a variable by its own ElementGuid, not by its parameter link.
        /// </summary>
        public static uxDtoVariable GetVariable(string guid)
        {
            uxDtoVariable variable = null;
            Variable v;
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                v = (from d in dal.Table where d.ElementGuid == guid select d).FirstOrDefault();
                variable = Program.Mapper.Map<uxDtoVariable>(v);
            }

            return variable;
        }
                 

        /// <summary>
        /// Considers only rows whose Type is "system" in any letter case and that carry a
        /// timestamp, newest first.
        /// </summary>
        public static List<uxDtoFunction> GetLatestSystem(int count)
        {
            List<uxDtoFunction> uxSystems = new List<uxDtoFunction>();
            List<Function> systems;
            uxDtoFunction u;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                // Rows are loaded into memory first so the text timestamp can be parsed as a date
                // for sorting. At most count are returned.
                systems = dal.Table.Where(s => s.Type.ToLower() == "system" && s.TimeStamp != null).ToList()
                    .OrderByDescending(s => System.Convert.ToDateTime(s.TimeStamp)).Take(count).ToList();

                foreach (Function f in systems)
                {
                    u = new uxDtoFunction();
                    // Set replaces u with a mapped instance, so the object created on the line
                    // above is not the one added.
                    Set(f, ref u);
                    uxSystems.Add(u);
                }
            }
            return uxSystems;
        }

        /// <summary>
        /// An empty type returns every element of the system. Otherwise Type must start with it;
        /// for example, "function" matches both "function-mql" and "function-drawing".
        /// </summary>
        public static List<uxDtoElement> GetSystemElements(string guid, string type)
        {
            List<uxDtoElement> uxList = new List<uxDtoElement>();
            List<Element> elements;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                elements = null;
                if (type == "")
                    elements = dal.Table.Where(e => e.SystemGuid == guid).ToList();
                else
                    elements = dal.Table.Where(e => e.SystemGuid == guid && e.Type.StartsWith(type)).ToList();

                uxList = Program.Mapper.Map<List<uxDtoElement>>(elements);
            }

            return uxList;
        }

        /// <summary>
        /// Returns all functions whose SystemGuid matches, mapped in one call; no match gives an
        /// empty list.
        /// </summary>
        public static List<uxDtoFunction> GetFunctions(string systemGuid)
        {
            List<uxDtoFunction> uxfunctions = new List<uxDtoFunction>();
            List<Function> functions;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                functions = dal.Table.Where(el => el.SystemGuid == systemGuid).ToList();
                if (functions != null)
                {
                    uxfunctions = Program.Mapper.Map<List<uxDtoFunction>>(functions);
                }
            }

            return uxfunctions;
        }

        /// <summary>
        /// Same as GetFunctions, but for the Variable table.
        /// </summary>
        public static List<uxDtoVariable> GetVariables(string systemGuid)
        {
            List<uxDtoVariable> uxvariables = new List<uxDtoVariable>();
            List<Variable> variables;
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                variables = dal.Table.Where(el => el.SystemGuid == systemGuid).ToList();
                if (variables != null)
                {
                    uxvariables = Program.Mapper.Map<List<uxDtoVariable>>(variables);
                }
            }

            return uxvariables;
        }

        /// <summary>
        /// Same as GetFunctions, but for the Element table.
        /// </summary>
        public static List<uxDtoElement> GetElements(string systemGuid)
        {
            List<uxDtoElement> uxelements = new List<uxDtoElement>();
            List<Element> elements;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                elements = dal.Table.Where(el => el.SystemGuid == systemGuid).ToList();
                if (elements != null)
                {
                    uxelements = Program.Mapper.Map<List<uxDtoElement>>(elements);
                }
            }

            return uxelements;
        }

        /// <summary>
        /// Managers are filtered through their owning Element's SystemGuid.
        /// </summary>
        public static List<uxDtoManager> GetManagers(string systemGuid)
        {
            List<uxDtoManager> uxManagers = new List<uxDtoManager>();
            List<Manager> managers;
            using (PlatformDAL<Manager> dal = new PlatformDAL<Manager>())
            {
                managers = dal.Table.Where(el => el.Element.SystemGuid == systemGuid).ToList();
                if (managers != null)
                {
                    uxManagers = Program.Mapper.Map<List<uxDtoManager>>(managers);
                }
            }
            return uxManagers;
        }

        /// <summary>
        /// Every function read from the file is placed in the "function" tree, replacing any node
        /// already there for it.
        /// </summary>
        public static void LoadByFile(string filename)
        {
            var items = ImportMt5Functions.LoadDataByFile(filename);
            foreach (uxDtoFunction f in items)
            {
                // ensure no duplicates
                TreeUtil.RemoveFromTree(f, "function");
                TreeUtil.AddTreeNode(f, "function");
            }
        }

        /// <summary>
        /// Thin pass-through to the importer.
        /// </summary>
        public static void LoadEnumsFromFileSystem(string filename)
        {
            ImportMt5Functions.LoadEnumsFromFileSystem(filename);
        }


        /// <summary>
        /// ImportMt5Functions.Load runs before the query. Only functions for the current platform
        /// by the two author names in the filter are returned, with just name, guid, function type
        /// and display infos filled.
        /// </summary>
        public static List<uxDtoFunction> GetTreeViewFunctions()
        {
            ImportMt5Functions.Load();
            List<uxDtoFunction> functions = new List<uxDtoFunction>();
            uxDtoFunction f;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                var elements = dal.Table.Where(e => e.Type == "function" && e.Platform.ToLower() == Program.Platform.ToLower()
                && (e.Author == "MetaQuotes" || e.Author == "priteTo")).ToList();
                // Each matched row is cast to Function, so rows with Type "function" must be
                // Function entities or the cast throws.
                foreach (Function e in elements)
                {
                    f = new uxDtoFunction()
                    {
                        Name = e.Name,
                        ElementGuid = e.ElementGuid,
                        FunctionTypeType = e.FunctionTypeType,
                        DisplayInfoes = Program.Mapper.Map<List<uxDtoDisplayInfo>>(e.DisplayInfoes),
                    };
                    functions.Add(f);
                }
            }
            return functions;
        }

        /// <summary>
        /// Collects the "Favorites" system's variables, then its logic snippets, for the current
        /// platform; variables come first in the list.
        /// </summary>
        public static List<uxDtoElement> GetTreeviewFavorites()
        {
            List<uxDtoElement> favorites = new List<uxDtoElement>();

            // get applicable variables
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                var variables = dal.Table.Where(e => e.Type == "variable"
                    && e.Platform.ToLower() == Program.Platform.ToLower() && e.SystemName == "Favorites").ToList();
                foreach (Element e in variables)
                {
                    uxDtoVariable v = new uxDtoVariable()
                    {
                        Name = e.Name,
                        ElementGuid = e.ElementGuid,
                        Type = e.Type,
                        DisplayInfoes = Program.Mapper.Map<List<uxDtoDisplayInfo>>(e.DisplayInfoes),
                    };
                    favorites.Add(v);
                }
            }
            // get applicable system snippets
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                var logics = dal.Table.Where(e => e.Type == "logic"
                    && e.Platform.ToLower() == Program.Platform.ToLower() && e.SystemName == "Favorites").ToList();
                foreach (Element e in logics)
                {
                    // The logic dto's constructor takes the system name and the element name; the
                    // initializer then sets the same fields used for variables.
                    uxDtoLogic l = new uxDtoLogic("Favorites", e.Name)
                    {
                        Name = e.Name,
                        ElementGuid = e.ElementGuid,
                        Type = e.Type,
                        DisplayInfoes = Program.Mapper.Map<List<uxDtoDisplayInfo>>(e.DisplayInfoes),
                    };
                    favorites.Add(l);
                }
            }



            return favorites;
        }

        /// <summary>
        /// Returns only this system's functions whose FunctionTypeType is "function-drawing".
        /// </summary>
        public static List<uxDtoFunction> GetDrawingFunctions(string guid)
        {
            List<uxDtoFunction> uxdFunctions = new List<uxDtoFunction>();
            List<Function> dFunctions;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                dFunctions = dal.Table.Where(el => el.SystemGuid == guid && el.FunctionTypeType == "function-drawing").ToList();
                uxdFunctions = Program.Mapper.Map<List<uxDtoFunction>>(dFunctions);
            }

            return uxdFunctions;
        }

        /// <summary>
        /// Falls back to "void" when no function has the guid.
        /// </summary>
        public static string GetFunctionReturnType(string guid)
        {
            string returnType = "void";
            Function f;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                f = dal.Table.Where(el => el.ElementGuid == guid).FirstOrDefault();
                if (f != null)
                    returnType = f.ReturnType;
            }

            return returnType;
        }

        /// <summary>
        /// Returns any function with the guid, not only rows typed as a system; null when none
        /// matches.
        /// </summary>
        public static uxDtoFunction GetSystem(string guid)
        {
            uxDtoFunction uxf = null;
            Function f;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                f = dal.Table.Where(el => el.ElementGuid == guid).FirstOrDefault();
                if (f != null)
                {
                    uxf = Program.Mapper.Map<uxDtoFunction>(f);
                }
            }
            return uxf;
        }

        /// <summary>
        /// An empty systemName means the system currently selected in Globals.Active.
        /// </summary>
        public static uxDtoFunction GetFunctionByName(string functionName,string systemName="")
        {
            string sname = systemName;
            if (sname == "")
                sname = Globals.Active.SelectedSystem.Name;

            uxDtoFunction uxf = null;
            Function f;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                // Both names are compared lower-cased. After that, the search falls back to any
                // "mt5" function with the name, then to any function at all.
                f = dal.Table.Where(el => el.Name.ToLower() == functionName.ToLower() && el.SystemName.ToLower() == sname.ToLower()).FirstOrDefault();
                if (f == null)
                {
                    f = dal.Table.Where(el => el.Name.ToLower() == functionName.ToLower() && el.Platform == "mt5").FirstOrDefault();
                }
                if (f == null)
                {
                    f = dal.Table.Where(el => el.Name.ToLower() == functionName.ToLower()).FirstOrDefault();
                }
                if (f != null)
                {
                    uxf = Program.Mapper.Map<uxDtoFunction>(f);
                }
            }
            return uxf;
        }

        /// <summary>
        /// Unlike GetFunctionByName, there is no fallback: the name must match within the system,
        /// ignoring case, or null is returned.
        /// </summary>
        public static uxDtoLogic GetLogicByName(string logicName, string systemName = "")
        {
            string sname = systemName;
            if (sname == "")
                sname = Globals.Active.SelectedSystem.Name;

            uxDtoLogic uxf = null;
            Element el;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                el = dal.Table.Where(f => f.Name.ToLower() == logicName.ToLower() && f.SystemName.ToLower() == sname.ToLower()).FirstOrDefault();
                if (el != null)
                {
                    uxf = Program.Mapper.Map<uxDtoLogic>(el);
                }
            }
            return uxf;
        }

        /// <summary>
        /// Same lookup as GetLogicByName, but mapped to the base element dto.
        /// </summary>
        public static uxDtoElement GetElementByName(string elementName, string systemName = "")
        {
            string sname = systemName;
            if (sname == "")
                sname = Globals.Active.SelectedSystem.Name;

            uxDtoElement uxf = null;
            Element el;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                el = dal.Table.Where(f => f.Name.ToLower() == elementName.ToLower() && f.SystemName.ToLower() == sname.ToLower()).FirstOrDefault();
                if (el != null)
                {
                    uxf = Program.Mapper.Map<uxDtoElement>(el);
                }
            }
            return uxf;
        }

        /// <summary>
        /// Same name-within-system lookup, against the Variable table.
        /// </summary>
        public static uxDtoVariable GetVariableByName(string varName, string systemName = "")
        {
            string sname = systemName;
            if (sname == "")
                sname = Globals.Active.SelectedSystem.Name;

            uxDtoVariable uxf = null;
            Variable el;
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                el = dal.Table.Where(f => f.Name.ToLower() == varName.ToLower() && f.SystemName.ToLower() == sname.ToLower()).FirstOrDefault();
                if (el != null)
                {
                    uxf = Program.Mapper.Map<uxDtoVariable>(el);
                }
            }
            return uxf;
        }

        /// <summary>
        /// Each row is mapped on its own; an unknown guid gives an empty list.
        /// </summary>
        public static List<uxDtoVariable> GetVariablesByFunctionParameterGuid(string functionParameterGuid)
        {
            List<uxDtoVariable> uxf = new List<uxDtoVariable>();
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                // Every parameter of the function.
                foreach (Variable el in dal.Table.Where(f => f.FunctionParameterGuid == functionParameterGuid).ToList())
                {
                    uxf.Add(Program.Mapper.Map<uxDtoVariable>(el));
                }
            }
            return uxf;
        }

        /// <summary>
        /// Returns all conditions attached to the element guid, mapped one by one.
        /// </summary>
        public static List<uxDtoCondition> GetConditionsByGuid(string guid)
        {            
            List<uxDtoCondition> uxConds = new List<uxDtoCondition>();
            using (PlatformDAL<Condition> dal = new PlatformDAL<Condition>())
            {
                var els = dal.Table.Where(el => el.ElementGuid == guid).ToList();
                foreach (Condition el in els)
                {
                    uxConds.Add(Program.Mapper.Map<uxDtoCondition>(el));
                }
            }

            return uxConds;
        }

        /// <summary>
        /// Returns names only, for "mt5" platform functions whose author matches the author in the
        /// filter in any letter case.
        /// </summary>
        public static List<string> GetAllPlatformFunctions()
        {
            List<string> list = new List<string>();
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                list = dal.Table.Where(
                    f => f.FunctionTypeType == "function-platform"
                    && f.Platform == "mt5" && f.Author.ToLower() == "metaquotes").Select(f => f.Name).ToList();
            }

            return list;
        }

        /// <summary>
        /// Returns the first function with a positive bEntryPoint; when several qualify, which one
        /// comes first depends on the store's order.
        /// </summary>
        public static uxDtoFunction GetEntryFunction()
        {
            uxDtoFunction uxs = null;
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                var s = dal.Table.Where(el => el.bEntryPoint > 0).FirstOrDefault();
                if (s != null)
                {
                    uxs = Program.Mapper.Map<uxDtoFunction>(s);
                }
            }
            return uxs;
        }

        /// <summary>
        /// Builds an unsaved entry-point system with a new guid. An empty name draws one from
        /// GetNextName; for example, it gives "system3" when system1 and system2 exist. The return
        /// type starts as "void" and is taken from an existing entry function if there is one.
        /// </summary>
        public static uxDtoFunction NewSystem(string name="")
        {
            dtoFunction dtof = new dtoFunction(Guid.NewGuid().ToString(), name == "" ? GetNextName("system") : name)
            {
                bEntryPoint = true,
                ReturnType = "void",
            };
            uxDtoFunction uxs = GetEntryFunction();
            if (uxs != null)
                dtof.ReturnType = uxs.ReturnType;

            return Program.Mapper.Map<uxDtoFunction>(dtof);

        }

        /// <summary>
        /// Picks the table by the dto's runtime type: variables first, then functions, and
        /// everything else from Element. Deleting a function also removes its parameter variables
        /// and the dependency rows keyed by its guid. A guid that is not found is ignored.
        /// </summary>
        public static void DeleteElement(uxDtoElement element)
        {
            // Variables are tested before functions, so a uxDtoVariable never reaches the function
            // branch.
            if (element is uxDtoVariable)
            {
                using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
                {
                    var el = (from e in dal.Table where e.ElementGuid == element.ElementGuid select e).FirstOrDefault();
                    if (el != null)
                    {
                        dal.Table.Remove(el);
                        dal.SaveChanges();
                    }
                }
            }
            else if (element is uxDtoFunction)
            {
                using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
                {
                    var el = (from e in dal.Table where e.ElementGuid == element.ElementGuid select e).FirstOrDefault();
                    if (el != null)
                    {
                        dal.Table.Remove(el);
                        dal.SaveChanges();
                    }
                }

                // remove all function parameters
                using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
                {
                    // Parameters are found through FunctionParameterGuid, so they are removed even
                    // though they have their own ElementGuids.
                    var vars = dal.Table.Where(v => v.FunctionParameterGuid == element.ElementGuid).ToList();
                    if (vars != null && vars.Count > 0)
                    {
                        dal.Table.RemoveRange(vars);
                        dal.SaveChanges();
                    }
                }
                

                // remove all associated dependecies
                using (PlatformDAL<Dependency> dal = new PlatformDAL<Dependency>())
                {
                    List<Dependency> deps = dal.Table.Where(el => el.ElementGuid == element.ElementGuid).ToList();
                    if (deps != null && deps.Count > 0)
                    {
                        dal.Table.RemoveRange(deps);
                        dal.SaveChanges();
                    }
                }

                    
            }
            else
            {

                using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
                {
                    var el = (from e in dal.Table where e.ElementGuid == element.ElementGuid select e).FirstOrDefault();
                    if (el != null)
                    {
                        dal.Table.Remove(el);
                        dal.SaveChanges();
                    }
                }

            }
        }

        /// <summary>
        /// Removes a system and returns how many of its elements are still found afterwards, so 0
        /// means every row went. The work runs in separate contexts: collect, then delete
        /// functions, variables, elements and dependencies, then recheck.
        /// </summary>
        public static int DeleteSystem(string guid)
        {
            string systemName = "";
            List<Dependency> dependencies = new List<Dependency>();
            List<Element> leftovers;
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                // This pass only gathers. It remembers the system's own name and every dependency
                // of its elements, which must be read before the elements are deleted.
                var elements = dal.Table.Where(e => e.SystemGuid == guid).ToList();
                foreach (Element e in elements)
                {
                    if (e.Type != null && e.Type.ToLower() == "system")
                        systemName = e.Name;

                    // prepare dependencies for deletion
                    if (e.Dependencies != null && e.Dependencies.Count > 0)
                        dependencies.AddRange(e.Dependencies);
                }
            }

            // delete all elements of the system
            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
            {
                // check for functions
                Function f = dal.Table.Where(el => el.ElementGuid == guid).FirstOrDefault();
                // The system itself is a Function whose ElementGuid is the system guid.
                if (f != null)
                    dal.Table.Remove(f);

                // delete all functions for this system
                foreach (Function f1 in dal.Table.Where(el => el.SystemGuid == guid).ToList())
                    dal.Table.Remove(f1);

                dal.SaveChanges();
            }

            // This also removes every variable carrying the marker parameter guid, whatever system
            // it belongs to.
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                // delete associated parameters
                foreach(Variable v in dal.Table.Where(v => v.SystemGuid == guid || v.FunctionParameterGuid == "_666_"))
                    dal.Table.Remove(v);
                dal.SaveChanges();
            }

            // Any Element rows still carrying the system guid are removed here.
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                // delete all elements for this system - basically variables and logic
                foreach (Element e in dal.Table.Where(e => e.SystemGuid == guid).ToList())
                    dal.Table.Remove(e);
                dal.SaveChanges();
            }

            // only delete  relationships of components being deleted
            // other relations ships will be picked up by the integrity check
            if (dependencies.Count > 0)
            {
                // The dependency objects came from a closed context, so each is looked up again by
                // ElementGuid and DependencyGuid before removal; ones already gone are skipped.
                using (PlatformDAL<Dependency> dal = new PlatformDAL<Dependency>())
                {
                    foreach (Dependency d in dependencies)
                    {
                        Dependency dep = dal.Table.Where(i => i.ElementGuid == d.ElementGuid && i.DependencyGuid == d.DependencyGuid).FirstOrDefault();
                        if (dep != null)
                            dal.Table.Remove(dep);
                    }
                    
                    dal.SaveChanges();


                }
            }

            // sanity check - should be empty
            leftovers = new List<Element>();
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {
                // The recheck matches by guid, or by the remembered system name when one was
                // found, and logs each element that remains.
                foreach (Element e in dal.Table.Where(e => (e.SystemGuid != null && e.SystemGuid == guid) || (systemName != "" && e.SystemName == systemName)))
                {
                    leftovers.Add(e);
                    Program.Log("Error, element NOT deleted:" + e.Name);
                }
            }

            return leftovers.Count();  

        }

        /// <summary>
        /// Builds a readable message listing what depends on the element: one line per referencing
        /// element, such as "Calc is referenced by OnTick.", or a single "is not referenced" line
        /// when none is found. The text is translated with _T.
        /// </summary>
        public static string GetReferences(string guid)
        {
            string references = "";
            string name = "";
            string systemGuid = "";
            try
            {
                // The element's name and system come from GetUxElement; an unknown guid leaves
                // both empty and skips the search.
                uxDtoElement e = GetUxElement(guid);
                if (e != null)
                {
                    
                    name = e.Name;
                    systemGuid = e.SystemGuid;
                }

                // Other elements of the system whose dependencies name this element by guid or name.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(systemGuid))
                {
                    using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
                    {
                        foreach (string r in dal.Table.Where(r => r.SystemGuid == systemGuid && r.ElementGuid != guid
                            && r.Dependencies.Any(d => d.DependencyGuid == guid || d.Name == name)).Select(r => r.Name).ToList())
                            references += name + _T(" is referenced by ") + r + "." + Environment.NewLine;
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged and fall through to the not-referenced message.
                Program.Log(ex);
            }
            
            if (references == "")
                references = name + _T(" is not referenced.");

            return references;
        }

        /// <summary>
        /// Copies each variable of the fixed source system into the selected system, skipping names
        /// already there. Copies get a new guid, the selected system's guid and name, and author
        /// "user"; all are saved together.
        /// </summary>
        public static void CreateExterns()
        {
            using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
            {
                var systemVars = dal.Table.Where(v => v.SystemName == "VtsSystem").ToList();
                foreach(Variable systemVariable in systemVars)
                {
                    // see if external system var exists this external file
                    Variable v = dal.Table.Where(i => i.Name == systemVariable.Name && i.SystemGuid == Program.SelectedSystemGuid).FirstOrDefault();

                    // Matching is by exact name within the selected system, so a second run for
                    // the same system adds nothing.
                    if (v != null)
                        continue;

                    Variable variable = new Variable();
                    variable.Set(new dtoVariable().Set(systemVariable),false);
                    variable.ElementGuid = Guid.NewGuid().ToString();
                    variable.SystemGuid = Program.SelectedSystemGuid;
                    variable.SystemName = Program.SelectedSystemName;
                    variable.Author = "user";
                    dal.Table.Add(variable);
                  
                }
                dal.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the language row for the culture as a dto, or null when there is none;
        /// DisplayOrder must have a value.
        /// </summary>
        public static uxDtoLanguage GetLanguage(string culture)
        {
            MT5.Model.Language l;
            uxDtoLanguage languageitem;

            using (ConfigDAL<MT5.Model.Language> dal = new ConfigDAL<MT5.Model.Language>())
            {
                l = dal.Table.Where(o => o.Lang == culture).FirstOrDefault();
                if (l != null)
                {
                    languageitem = new uxDtoLanguage()
                    {
                        Name = l.Name,
                        Icon = l.Icon,
                        DisplayOrder = l.DisplayOrder.Value,
                        Lang = l.Lang,
                        ImageIndex = new Language().GetIndex(l.Name),
                    };

                    return languageitem;
                }
            }
            return null;
        }

        /// <summary>
        /// With no culture given, Program.Culture is used, or "en" when that is blank, and "en"
        /// returns the text unchanged. Otherwise a missing language table or a missing key makes
        /// the lookup throw, and the catch returns the original text; for example, an untranslated
        /// "Save" under "fr" stays "Save".
        /// </summary>
        public static string _T(string text,string culture="")
        {
            if (culture == "")
            {
                if (!string.IsNullOrWhiteSpace(Program.Culture))
                    culture = Program.Culture;
                else
                    culture = "en";
            }

            string r = text;

            try
            {
                if (culture == "en")
                    return r;

                // The as cast yields null for an unknown culture and the indexer yields null for
                // an unknown key; either way the next call throws and control reaches the catch.
                r = (_languageTable[culture] as Hashtable)[text].ToString();
            }
            catch
            {
                r = text;
            }

            return r;
        }


        /// <summary>
        /// Fills the translation table for each language other than English. Translations are
        /// paired with English texts by position after both are sorted by OriginalText, so each
        /// language must hold exactly the same set of original texts. A language whose count
        /// differs is logged and skipped.
        /// </summary>
        public static void BuildLanguageTables()
        {
            try
            {
                List<string> langList = null;

                // get language codes
                using (ConfigDAL<MT5.Model.Language> dal = new ConfigDAL<MT5.Model.Language>())
                {
                    langList = dal.Table.Where(i => i.Lang != "en").OrderBy(i => i.DisplayOrder).Select(i => i.Lang).ToList();
                }

                // language codes collected, for each build a hash table
                using (LanguageDAL<Translation> dal = new LanguageDAL<Translation>())
                {
                    // Sorted the same way as each language's query, which is what lines up entry i
                    // of both lists.
                    List<string> origText = dal.Table.Where(i => i.Culture == "en").OrderBy(i => i.OriginalText).Select(i => i.OriginalText).ToList();
                    foreach (string lang in langList)
                    {
                        List<string> translateText = dal.Table.Where(i => i.Culture == lang).OrderBy(i => i.OriginalText).Select(i => i.TranslatedText).ToList();
                        if (origText.Count != translateText.Count)
                        {
                            Program.Log("Translate table error, size mismatch:" + lang);
                            continue;
                        }
                        Hashtable table = new Hashtable();
                        for (int i = 0; i < origText.Count; i++)
                        {
                            // Add throws on a duplicate English text; the outer catch then logs it
                            // and no further languages are built.
                            table.Add(origText[i], translateText[i]);
                        }
                        // Add also throws if the language is already present, so a second run
                        // stops at its first language.
                        _languageTable.Add(lang, table);
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log(ex);
            }
        }

        /// <summary>
        /// Returns the text default for a data type: "int" and "datetime" give "0", "double" gives
        /// "0.0", "color" gives "Black", "void" gives empty text, and "string" gives "value". Any
        /// other type, such as "bool", falls back to "0".
        /// </summary>
        public static string DefaultValue(string type)
        {
            string r = "0";
            switch (type) {
                    case "int":
                    case "datetime":
                        r = "0";
                        break;
                    case "double":
                        r = "0.0";
                        break;
                    case "color":
                        r = "Black";
                        break;
                    case "void":
                        r = "";
                        break;
                    case "string":
                        r = "value";
                        break;
                }

            return r;
        }
        
        /// <summary>
        /// "int", "string", "bool" and "double" must match exactly, while "color" and "datetime"
        /// match in any case; for example, "Color" gives COLOR but "Int" gives UNDEFINED.
        /// </summary>
        public static ParamterDataType GetParameterDataType(string type)
        {
            if (type == "int")
                return ParamterDataType.INT;
            else if (type == "string")
                return ParamterDataType.STRING;
            else if (type == "bool")
                return ParamterDataType.BOOL;
            else if (type.ToLower() == "color")
                return ParamterDataType.COLOR;
            else if (type.ToLower() == "datetime")
                return ParamterDataType.DATETIME;
            else if (type == "double")
                return ParamterDataType.DOUBLE;
            else
                return ParamterDataType.UNDEFINED;
        }

        /// <summary>
        /// Round-trips through dtoFunction because the parser works on that type; the ref parameter
        /// receives a new mapped instance holding the parsed prototype.
        /// </summary>
        public static void ParseFunctionPrototypeFromCode(ref uxDtoFunction function)
        {
            dtoFunction f = Program.Mapper.Map<dtoFunction>(function);
            Mql5FunctionCode.ParseFunctionPrototype(f);
            function = Program.Mapper.Map<uxDtoFunction>(f);
        }

        /// <summary>
        /// Maps to dtoFunction and returns the code the MQL5 engine generates for it.
        /// </summary>
        public static string GetCodePrototype(uxDtoFunction function)
        {
            dtoFunction f = Program.Mapper.Map<dtoFunction>(function);
            return Mql5Engine.GetCode(f);
        }

        /// <summary>
        /// Acts only when the item is a uxDtoElement; other types are left untouched. The element
        /// is changed in place, so the caller's item sees the new guid.
        /// </summary>
        public static void UpdateGuid<T>(ref T item, string guid)
        {
            if (item is uxDtoElement)
            {
                uxDtoElement uxel = item as uxDtoElement;
                UpdateGuid(ref uxel, guid);
            }
        }

        /// <summary>
        /// Upcasts and delegates, so the same object is changed.
        /// </summary>
        public static void UpdateGuid(ref uxDtoVariable variable, string guid)
        {
            uxDtoElement uxel = variable;
            UpdateGuid(ref uxel, guid);
        }

        /// <summary>
        /// Re-keys an element and every owned child that stores the guid: the tag (created if
        /// missing), dependencies, managers, display infos, messages and conditions. Null
        /// collections are skipped.
        /// </summary>
        public static void UpdateGuid(ref uxDtoElement element, string guid)
        {
            element.ElementGuid = guid;
            if (element.Tag == null)
                element.Tag = new uxDtoTag();
            element.Tag.ElementGuid = guid;
            // Each All call uses a lambda that returns true for every item, so it acts as a loop
            // over the whole collection.
            if (element.Dependencies != null)
                element.Dependencies.All(e =>
                {
                    e.ElementGuid = guid;
                    return true;
                });

            if (element.Managers != null)
                element.Managers.All(e =>
                {
                    e.ElementGuid = guid;
                    return true;
                });
            if (element.DisplayInfoes != null)
                element.DisplayInfoes.All(e =>
                {
                    e.ElementGuid = guid;
                    return true;
                });
            if (element.Messages != null)
                element.Messages.All(e =>
                {
                    e.ElementGuid = guid;
                    return true;
                });
            if (element.Conditions != null)
                element.Conditions.All(e =>
                {
                    e.ElementGuid = guid;
                    return true;
                });
        }

        /// <summary>
        /// Writes to the debug output and shows a message box, so it must run where showing a
        /// message box is acceptable.
        /// </summary>
        public static void Log(Exception ex)
        {
            Debug.WriteLine(ex.Message);
            MessageBox.Show(ex.Message);
        }

        /// <summary>
        /// Writes to the debug output only; nothing is shown to the user.
        /// </summary>
        public static void Log(string s)
        {
            Debug.WriteLine(s);
        }

        /// <summary>
        /// Maps a culture code to a Hashtable of English text to translated text.
        /// BuildLanguageTables fills it and _T reads it; English has no entry.
        /// </summary>
        private static Hashtable _languageTable = new Hashtable();
        /// <summary>
        /// Counter used by GetNextName, reset to 1 at the start of each call.
        /// </summary>
        private static int n = 1;
        /// <summary>
        /// Every name GetNextName returns is kept here for the life of the process, so names handed
        /// out but not yet saved are not handed out again.
        /// </summary>
        private static List<String> dispensedNames = new List<String>();
        /// <summary>
        /// Returns baseName followed by the lowest number from 1 up that is neither in the store
        /// nor already dispensed. For example, with "system1" stored and "system2" dispensed
        /// earlier, GetNextName("system") returns "system3".
        /// </summary>
        public static string GetNextName(string baseName)
        {
            int max = 1000;
            string name = baseName.Replace("-", "_");
            List<string> names = new List<string>();
            
            // start with local cache
            names.AddRange(dispensedNames.Where(n => n.StartsWith(baseName)).ToList());

            // get from database
            using (PlatformDAL<Element> dal = new PlatformDAL<Element>())
            {               
                // Store names are matched by prefix on the unchanged baseName.
                names.AddRange(dal.Table.Where(el => el.Name.StartsWith(baseName)).Select(el =>el.Name).ToList<string>());
            }

            // integrity check to make sure name is not already being used
            n = 1;
            while (n < max)
            {
                name = baseName + n;
                if (names.Contains(name))
                    n++;
                else
                    break;
            }

            dispensedNames.Add(name);
            return name;
        }

        /// <summary>
        /// Admin always edits. Otherwise only user MQL functions are editable, plus functions from
        /// other authors whose library function exists and is not by MetaQuotes or priteTo.
        /// </summary>
        public static bool AllowMqlEdit(uxDtoFunction function,bool admin)
        {
           
            if (admin)
                return true;

            // all MetaQuotes and priteTo code is protected
            if (!string.IsNullOrEmpty(function.Author))
            {
                if (function.Author.ToLower() == "user" && function.FunctionTypeType == "function-mql")
                    return true;

                if (function.Author.ToLower() != "metaquotes")
                {
                    if (function.Author.ToLower() != "priteto")
                    {
                        if (!string.IsNullOrEmpty(function.LibraryFunctionName))
                        {
                            using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
                            {
                                var f = dal.Table.Where(el => el.Name == function.LibraryFunctionName).FirstOrDefault();
                                if (f != null)
                                {
                                    if (!string.IsNullOrEmpty(f.Author))
                                    {
                                        if (f.Author.ToLower() != "metaquotes" && f.Author.ToLower() != "priteto")
                                        {
                                            return true; 
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            
            return false;
        }

        public static bool IsNativeUser(uxDtoFunction function)
        {
            if (!string.IsNullOrEmpty(function.Author))
                if (function.Author == "user" && function.FunctionTypeType == "function-mql")
                    return true;

            return false;
        }

        /// <summary>
        /// Replaces all display info with two entries in the same tree: order 1 under the given
        /// menu path with the given icon, and order 2 under the system name with icon 0.
        /// DisplayInfoes must not be null.
        /// </summary>
        public static void SetDisplayInfo(ref uxDtoElement element, string systemName, string treeName, string menuPath,int iconIndex)
        {
            element.DisplayInfoes.Clear();
            element.DisplayInfoes.Add(new uxDtoDisplayInfo()
            {
                TreeviewName = treeName,
                TreeviewMenuPath = menuPath,
                IconIndexMedium = iconIndex,
                ElementGuid = element.ElementGuid,
                DisplayOrder = 1,
            });
            element.DisplayInfoes.Add(new uxDtoDisplayInfo()
            {
                TreeviewName = treeName,
                TreeviewMenuPath = systemName,
                IconIndexMedium = 0,
                ElementGuid = element.ElementGuid,
                DisplayOrder = 2,
            });
        }

        /// <summary>
        /// A network-deployed ClickOnce copy reports the deployment version; otherwise the
        /// executing assembly's version is used.
        /// </summary>
        public static string GetAppVersion()
        {
            string str = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                str = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();

            return str;
        }

        /// <summary>
        /// The whole settings file, trimmed and lower-cased, must read exactly "overwrite=true".
        /// For example, "Overwrite=TRUE" with a trailing newline counts, but any extra line or
        /// setting does not. A missing file means false.
        /// </summary>
        public static bool OverWriteDataBase()
        {
            string settingsFile = System.IO.Path.Combine(Utils.GetDataDirectory(), "Export", "Database","settings.txt");
            if (File.Exists(settingsFile))
            {
                string text = File.ReadAllText(settingsFile);
                if (text.Trim().ToLower() == "overwrite=true")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The subfolder name comes from the ExtensionPath app setting and is joined to the data
        /// directory.
        /// </summary>
        public static string GetExtensionDirectory()
        {
            string extensions = System.IO.Path.Combine(GetDataDirectory(), ConfigurationManager.AppSettings["ExtensionPath"]);
            return extensions;
        }

        /// <summary>
        /// ClickOnce deployments use their data directory; other installs use the folder of the
        /// executable.
        /// </summary>
        public static string GetDataDirectory()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                return ApplicationDeployment.CurrentDeployment.DataDirectory;
            }
            else
            {
                return System.Windows.Forms.Application.StartupPath;
            }
        }


        /// <summary>
        /// Makes a deep copy by binary serialization into memory and back, so T and everything it
        /// references must be serializable. A non-blank guid re-keys the copy through UpdateGuid
        /// and leaves the original unchanged.
        /// </summary>
        public static T Clone<T>(T item, string guid = "")
        {
            System.Runtime.Serialization.IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            using (stream)
            {
                formatter.Serialize(stream, item);
                stream.Seek(0, SeekOrigin.Begin);
                T copy = (T)formatter.Deserialize(stream);
                if (!string.IsNullOrWhiteSpace(guid))
                    UpdateGuid<T>(ref copy, guid);
                return copy;
            }
        }

        /// <summary>
        /// Dispatches on the lower-cased extension: ".json" loads a single function, while ".zip"
        /// and ".vts" load a whole archive and then make its system current. Any other extension is
        /// logged and null is returned.
        /// </summary>
        public static uxDtoFunction LoadJsonFile(string fileName, bool ignoreVersion = false)
        {
            string extension = Path.GetExtension(fileName).ToLower().Trim();
            switch (extension)
            {
                case ".json":
                    return LoadFunctionFromJson(fileName, ignoreVersion);
                case ".zip":
                case ".vts":
                    uxDtoFunction uxz = LoadSystemFromZip(fileName, ignoreVersion);
                    // An archive with no "system" entry, or one that failed to load, selects none.
                    if (uxz != null)
                        Program.ShellService.LoadSystem(uxz.SystemGuid);
                    // Whatever LoadSystemFromZip produced, including null, is handed back to the
                    // caller.
                    return uxz;

                default:
                    ProgramMain.Program.Log("extension not recognized:" + extension);
                    break;
            }

            return null;
        }

        /// <summary>
        /// Reads each JSON entry of the archive and saves it through the matching Save overload as
        /// it goes, so entries processed before an exception stay stored. The exception is logged
        /// and whatever system was read so far is returned.
        /// </summary>
        public static uxDtoFunction LoadSystemFromZip(string zipFile, bool ignoreVersion = false)
        {
            uxDtoFunction uxfunction=null;
            // should be a zip file, wrapping json files with specific names
            try
            {
                using (FileStream zipToOpen = File.OpenRead(zipFile))
                {                   
                    // The archive is read directly from the open file stream.
                    ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read);
                    foreach (ZipArchiveEntry e in archive.Entries)
                    {
                        // The manifest is skipped before its stream is opened; the JSON entries'
                        // streams are disposed through the StreamReader.
                        if (e.Name == "manifest.txt")
                        {
                            continue;
                        }
                        var stream = e.Open();

                        JsonSerializer serializer = new JsonSerializer();
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                // Entry names must look like "kind_rest.json"; the text before the
                                // first underscore picks the handler, e.g. "variable_3.json" gives
                                // "variable". A name with no underscore is its own key, which no
                                // handler takes.
                                string key = e.Name.Split('_')[0].Replace(".json", "");
                                switch (key)
                                {
                                    case "function":
                                        uxDtoFunction function = serializer.Deserialize<uxDtoFunction>(reader);
                                        Save(function);
                                        break;
                                    case "system":
                                        // The last "system" entry read wins and becomes the return
                                        // value. If the archive has none, null is returned.
                                        uxfunction = serializer.Deserialize<uxDtoFunction>(reader);
                                        Save(uxfunction);
                                        break;
                                    // Manager entries, like end entries, are passed over without
                                    // being deserialized.
                                    case "manager":
                                        break;
                                    case "variable":
                                        uxDtoVariable variable = serializer.Deserialize<uxDtoVariable>(reader);
                                        // Variables whose VarType is "parameter", in any letter
                                        // case, are not saved on their own.
                                        if (variable.VarType.ToLower() != "parameter")
                                            Save(variable);                                        
                                        break;
                                    case "element":
                                        uxDtoElement element = serializer.Deserialize<uxDtoElement>(reader);
                                        Save(element);
                                        break;
                                    case "end":
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ProgramMain.Program.Log(ex);
            }
            

            return uxfunction;
        }

        /// <summary>
        /// Installs one function from a JSON file. An existing row is found by guid, then by name
        /// within its system; when one is found, the file replaces it only if its Version is higher
        /// or ignoreVersion is true. For example, stored "1.1" and file "1.2" installs, while "1.2"
        /// against "1.2" does not.
        /// </summary>
        public static uxDtoFunction LoadFunctionFromJson(string jsonFile, bool ignoreVersion = false)
        {
            uxDtoFunction jsonFunction=null;
            Function f;
            uxDtoFunction uxf;
            try
            {
                jsonFunction = JsonConvert.DeserializeObject<uxDtoFunction>(File.ReadAllText(jsonFile));
                if (jsonFunction != null)
                {

                    // check to see if element exists in dal
                    f = null;
                    using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
                    {
                        // The guid is looked up first, then the name within the function's own
                        // system.
                        f = dal.Table.Where(e => e.ElementGuid == jsonFunction.ElementGuid).FirstOrDefault();
                        if (f != null)
                            ProgramMain.Program.Log("(JSON) Element [" + f.Name + "] found by ElementGuid: " + f.ElementGuid);
                        else
                        {
                            f = dal.Table.Where(e => e.Name == jsonFunction.Name && e.SystemGuid == jsonFunction.SystemGuid).FirstOrDefault();
                            if (f != null)
                                ProgramMain.Program.Log("(JSON) Element found by Name: " + f.Name);
                        }

                    }
                    // compare version
                    if (f == null)
                    {
                        ProgramMain.Program.Log("(JSON) Element NOT found, Installing: " + jsonFunction.Name);
                    }
                    else
                    {
                        // Both versions are converted with the current culture's number format;
                        // text that does not parse throws and is logged by the catch.
                        double upgradeversion = System.Convert.ToDouble(jsonFunction.Version);
                        double currentversion = System.Convert.ToDouble(f.Version);

                        // if version >, install the json function
                        if (upgradeversion <= currentversion && ignoreVersion == false)
                        {
                            ProgramMain.Program.Log("(JSON) Element version less than or equal to current version. dal=" + f.Version + " json=" + upgradeversion);
                            ProgramMain.Program.Log("(JSON) Element NOT Installing: " + jsonFunction.Name);
                            // The file is skipped: the store is left as it was and the caller
                            // receives null.
                            jsonFunction = null;
                            return null;
                        }
                        else
                        {
                            ProgramMain.Program.Log("(JSON) Element version greater than current version. dal=" + f.Version + " json=" + upgradeversion);
                            ProgramMain.Program.Log("(JSON) Installing version: " + jsonFunction.Version.ToString());
                            // The file's function takes over the stored guid, so an update matched
                            // by name keeps its existing identity.
                            jsonFunction.ElementGuid = f.ElementGuid;

                        }
                    }
                    if (f == null)
                    {
                        using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
                        {
                            // A new function is inserted under whatever guid the file carried.
                            f = new Function().Set(jsonFunction);
                            dal.AddAndSave(f);
                        }
                    }
                    else
                    {
                        // f was loaded by a context that is gone, so the row is read again in this
                        // one, which then tracks the change.
                        using (PlatformDAL<Function> dal = new PlatformDAL<Function>())
                        {
                            f = dal.Table.Where(e => e.ElementGuid == jsonFunction.ElementGuid).First();
                            f.Set(jsonFunction);
                            dal.SaveChanges();
                        }
                        using (PlatformDAL<Variable> dal = new PlatformDAL<Variable>())
                        {
                            // As in Save, marker variables are removed after an update.
                            dal.Table.RemoveRange(dal.Table.Where(v => v.FunctionParameterGuid == "_666_"));
                            dal.SaveChanges();
                        }
                    }

                    // The stored row is mapped back and added to the "function" tree.
                    uxf = Program.Mapper.Map<uxDtoFunction>(f);
                    TreeUtil.AddTreeNode(uxf, "function");

                }

            }
            catch (Exception ex)
            {
                ProgramMain.Program.Log(ex);
            }

            // The caller gets the deserialized dto, with its guid adjusted on update, rather than
            // the mapped stored row.
            if (jsonFunction != null)
                return jsonFunction;
            else
                return null;
        }
    }


}
