/*
 * Data objects that the engines and the UI read and fill in place of the stored model rows. Each
 * Set method maps a stored row onto the existing instance through Program.Mapper and returns that
 * same instance. This lets an object be created and filled in one expression, as
 * ItlData.SetDtoElement does with new dtoFunction().Set(function). Language finds a name's
 * position among the stored languages through a ConfigDAL that is disposed as soon as the index is
 * found.
 */
using System.Collections.Generic;
using System.Linq;
using BLL.Engines;
using MT5.Model;
using ProgramMain;
using UxDto;

namespace BLL
{
    /// <summary>
    /// An element as the engines see it. Its collections are never null.
    /// </summary>
    public class dtoElement
    {
        public dtoElement()
        {
        }

        public dtoElement(string guid)
        {
            ElementGuid = guid;
        }

        public string ElementGuid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string SystemGuid { get; set; }
        public string SystemName { get; set; }
        public string Author { get; set; }
        public string Platform { get; set; }
        public string Comment { get; set; }
        public string Version { get; set; }
        public uxDtoTag Tag { get; set; }
        public List<dtoDependency> Dependencies { get; set; } = new List<dtoDependency>();
        public List<dtoCondition> Conditions { get; set; } = new List<dtoCondition>();

        /// <summary>
        /// Used by ItlData for an element that is neither a Function nor a Variable; it maps onto
        /// this instance rather than creating a new one.
        /// </summary>
        public dtoElement Set(Element element)
        {
            Program.Mapper.Map(element, this);
            return this;
        }
    }

    public class dtoFunction : dtoElement
    {
        public dtoFunction()
        {
        }

        /// <summary>
        /// A new system: an entry function that is its own system.
        /// </summary>
        public dtoFunction(string guid, string name) : base(guid)
        {
            Name = name;
            Type = "system";
            SystemGuid = guid;
            SystemName = name;
        }

        /// <summary>
        /// The copy of a stored function; the second argument is not used.
        /// </summary>
        public dtoFunction(Function function, string unused)
        {
            // Overload resolution picks dtoFunction.Set(Function) here, because an applicable
            // method declared in the derived class wins over the inherited Set(Element).
            Set(function);
        }

        /// <summary>
        /// This is a bool, while the stored Function keeps bEntryPoint as int?, so the type changes
        /// across Set.
        /// </summary>
        public bool bEntryPoint { get; set; }
        public string FunctionTypeType { get; set; }
        public string ReturnType { get; set; }
        public string TimeStamp { get; set; }
        public string CodeType { get; set; }
        public string Code { get; set; }
        public string LibraryFunctionName { get; set; }
        public byte[] DrawingXml { get; set; }
        /// <summary>
        /// Mql5FunctionCode.ParseFunctionPrototype replaces this whole list, reusing the entries
        /// whose Name matches a prototype parameter.
        /// </summary>
        public List<dtoVariable> Parameters { get; set; } = new List<dtoVariable>();

        public dtoFunction Set(Function function)
        {
            Program.Mapper.Map(function, this);
            return this;
        }
    }

    public class dtoVariable : dtoElement
    {
        public dtoVariable()
        {
            Type = "variable";
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one does not set Type to "variable", so Type
        /// is whatever Set maps from the stored Variable.
        /// </summary>
        public dtoVariable(Variable variable)
        {
            Set(variable);
        }

        public string FunctionParameterGuid { get; set; }
        public string DataType { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string VarType { get; set; }
        public string EnumName { get; set; }
        /// <summary>
        /// ParseFunctionPrototype numbers parameters from 1 in prototype order; for example, the
        /// second parameter gets 2.
        /// </summary>
        public int DisplayOrder { get; set; }
        public bool bOnInputList { get; set; }
        public bool bOnOpenTradeList { get; set; }
        public List<NVP> NVPs { get; set; } = new List<NVP>();

        public dtoVariable Set(Variable variable)
        {
            Program.Mapper.Map(variable, this);
            return this;
        }
    }

    public class dtoDependency
    {
        public string ElementGuid { get; set; }
        public string DependencyGuid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Data { get; set; }

        public dtoDependency Set(Dependency dependency)
        {
            Program.Mapper.Map(dependency, this);
            return this;
        }
    }

    public class dtoCondition
    {
        public string LeftOperand { get; set; }
        public string RightOperand { get; set; }
        public string Operator { get; set; }
        public string NextOperation { get; set; }
        public int NumOpenParenthesis { get; set; }
        public int NumCloseParenthesis { get; set; }
    }

    public class dtoOption
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string DataType { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string EnumType { get; set; }
        public string Icon { get; set; }
        public int? DisplayOrder { get; set; }
        public string Lang { get; set; }
        public string ToolTip { get; set; }
        /// <summary>
        /// This list has no initialiser, unlike the dtoElement lists, so it stays null unless it is
        /// set.
        /// </summary>
        public List<string> EnumList { get; set; }

        /// <summary>
        /// This is the reverse of UserOption.Set(dtoOption), but here no culture is stamped, so
        /// Lang is whatever the mapping gives.
        /// </summary>
        public dtoOption Set(UserOption option)
        {
            Program.Mapper.Map(option, this);
            return this;
        }
    }

    /// <summary>
    /// The stored languages, for the UI's flag images.
    /// </summary>
    public class Language
    {
        /// <summary>
        /// The position of the named language among the stored languages ordered by DisplayOrder,
        /// or -1 when there is none.
        /// </summary>
        public int GetIndex(string name)
        {
            // The model type is qualified because, inside BLL, the name Language resolves to this
            // class.
            using (var dal = new ConfigDAL<MT5.Model.Language>())
            {
                // ToList runs the query before IndexOf, and the context closes when the using
                // block ends. The match is exact and case-sensitive, and a duplicate name yields
                // its first position. For stored names English, German, French in that order,
                // "German" gives 1 and "german" gives -1.
                return dal.Table.OrderBy(l => l.DisplayOrder).Select(l => l.Name).ToList().IndexOf(name);
            }
        }
    }
}
