/*
 * Stored model of a system's elements. Element is the base that Function and Variable extend, and
 * the other classes are child rows that point back to their element through ElementGuid. Objects
 * created in code start with empty child lists and no loader. Objects the context materialises
 * come through the ILazyLoader constructors, so each navigation loads on first access.
 * Function.Set reconciles its parameter rows by guid, so stored rows are updated in place rather
 * than recreated.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ProgramMain;
using UxDto;

namespace MT5.Model
{
    /// <summary>
    /// A stored element of a system: the base of Function and Variable, all kept in one table.
    /// Navigations load through the ILazyLoader that the platform context hands in.
    /// </summary>
    public class Element
    {
        /// <summary>
        /// This is null for objects built with the public constructors; only the constructor that
        /// takes a loader sets it.
        /// </summary>
        protected readonly ILazyLoader LazyLoader;
        private ICollection<Dependency> _dependencies;
        private ICollection<DisplayInfo> _displayInfoes;
        private ICollection<Condition> _conditions;
        private ICollection<Manager> _managers;
        private ICollection<Message> _messages;
        private Tag _tag;

        /// <summary>
        /// _tag gets no initial value, so a new element has no Tag until one is assigned.
        /// </summary>
        public Element()
        {
            _dependencies = new List<Dependency>();
            _displayInfoes = new List<DisplayInfo>();
            _conditions = new List<Condition>();
            _managers = new List<Manager>();
            _messages = new List<Message>();
        }

        /// <summary>
        /// Every navigation field is left unset, so the first get of each property calls
        /// LazyLoader.Load, which fills the field through its ref argument.
        /// </summary>
        protected Element(ILazyLoader lazyLoader)
        {
            LazyLoader = lazyLoader;
        }

        public string ElementGuid { get; set; }
        public string SystemGuid { get; set; }
        public string SystemName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Platform { get; set; }
        public string Author { get; set; }
        public string Comment { get; set; }
        public string Version { get; set; }
        public bool bReadOnly { get; set; }

        /// <summary>
        /// Each getter passes its backing field by ref, so a load writes into that field and later
        /// gets return the same collection.
        /// </summary>
        public ICollection<Dependency> Dependencies
        {
            get { return LazyLoader.Load(this, ref _dependencies); }
            set { _dependencies = value; }
        }
        public ICollection<DisplayInfo> DisplayInfoes
        {
            get { return LazyLoader.Load(this, ref _displayInfoes); }
            set { _displayInfoes = value; }
        }
        public ICollection<Condition> Conditions
        {
            get { return LazyLoader.Load(this, ref _conditions); }
            set { _conditions = value; }
        }
        public ICollection<Manager> Managers
        {
            get { return LazyLoader.Load(this, ref _managers); }
            set { _managers = value; }
        }
        public ICollection<Message> Messages
        {
            get { return LazyLoader.Load(this, ref _messages); }
            set { _messages = value; }
        }
        public Tag Tag
        {
            get { return LazyLoader.Load(this, ref _tag); }
            set { _tag = value; }
        }

        /// <summary>
        /// Copies every field and child collection of the dto; the child rows are replaced. All
        /// callers pass false for the flag.
        /// </summary>
        public Element Set(uxDtoElement element, bool flag)
        {
            Program.Mapper.Map(element, this);
            return this;
        }
    }

    /// <summary>
    /// Parameters are the variables whose FunctionParameterGuid is this function's guid.
    /// </summary>
    public class Function : Element
    {
        private ICollection<Variable> _parameters;

        public Function()
        {
            _parameters = new List<Variable>();
        }

        private Function(ILazyLoader lazyLoader) : base(lazyLoader)
        {
        }

        public string FunctionTypeType { get; set; }
        public string ReturnType { get; set; }
        public string TimeStamp { get; set; }
        public string LibraryFunctionName { get; set; }
        /// <summary>
        /// This is int? here, while dtoFunction holds bEntryPoint as a bool.
        /// </summary>
        public int? bEntryPoint { get; set; }
        public string Code { get; set; }
        public string CodeType { get; set; }
        public byte[] DrawingXml { get; set; }

        public ICollection<Variable> Parameters
        {
            get { return LazyLoader.Load(this, ref _parameters); }
            set { _parameters = value; }
        }

        /// <summary>
        /// Parameters are matched by guid: matches are updated, new ones added, and those no longer
        /// present are tagged "_666_" so that Utils.Save removes them.
        /// </summary>
        public Function Set(uxDtoFunction function)
        {
            // The mapping runs first so that ElementGuid holds the dto's value before the
            // parameters copy it into FunctionParameterGuid. Both loops then read Parameters
            // through its lazy getter. function.Parameters must not be null, because both loops
            // enumerate it.
            Program.Mapper.Map(function, this);
            // ToList fixes the set of stored parameters missing from the dto before any change.
            // For example, with stored A and B and dto B and C: A is tagged, B is updated in
            // place, and C is added as a new row.
            foreach (Variable old in Parameters.Where(p => !function.Parameters.Any(u => u.ElementGuid == p.ElementGuid)).ToList())
                old.FunctionParameterGuid = "_666_";
            foreach (uxDtoVariable u in function.Parameters)
            {
                Variable p = Parameters.FirstOrDefault(v => v.ElementGuid == u.ElementGuid);
                if (p == null)
                {
                    // A dto parameter whose guid matches no stored row becomes a new Variable in
                    // this function's collection.
                    p = new Variable();
                    Parameters.Add(p);
                }
                p.Set(u, false);
                // A dto parameter without a guid gets a fresh one after mapping, so every
                // parameter row leaves with a non-null ElementGuid.
                p.ElementGuid = p.ElementGuid ?? System.Guid.NewGuid().ToString();
                // This overrides whatever the dto variable carried, tying the row to this
                // function's guid.
                p.FunctionParameterGuid = ElementGuid;
            }
            return this;
        }
    }

    public class Variable : Element
    {
        /// <summary>
        /// The public constructor does not create this, so a new Variable has no Offset until one
        /// is assigned.
        /// </summary>
        private Offset _offset;

        public Variable()
        {
        }

        private Variable(ILazyLoader lazyLoader) : base(lazyLoader)
        {
        }

        public string FunctionParameterGuid { get; set; }
        public string VarType { get; set; }
        public string EnumName { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// These are stored as strings, while dtoVariable holds them as bools.
        /// </summary>
        public string bOnInputList { get; set; }
        public string bOnOpenTradeList { get; set; }
        public int DisplayOrder { get; set; }

        public Offset Offset
        {
            get { return LazyLoader.Load(this, ref _offset); }
            set { _offset = value; }
        }

        public Variable Set(uxDtoVariable variable, bool flag)
        {
            Program.Mapper.Map(variable, this);
            return this;
        }

        /// <summary>
        /// This accepts the engine-side dtoVariable as well as the uxDto variable, mapping either
        /// onto this row.
        /// </summary>
        public Variable Set(BLL.dtoVariable variable, bool flag)
        {
            Program.Mapper.Map(variable, this);
            return this;
        }
    }

    public class Dependency
    {
        public int Id { get; set; }
        public string ElementGuid { get; set; }
        public string DependencyGuid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Data { get; set; }
    }

    public class Condition
    {
        public int Id { get; set; }
        public string ElementGuid { get; set; }
        public string LeftOperand { get; set; }
        public string RightOperand { get; set; }
        public string Operator { get; set; }
        public string NextOperation { get; set; }
        public int NumOpenParenthesis { get; set; }
        public int NumCloseParenthesis { get; set; }
    }

    public class Manager
    {
        public int Id { get; set; }
        public string ElementGuid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Besides the ElementGuid, a Manager also holds a navigation back to its Element.
        /// </summary>
        public Element Element { get; set; }
    }

    public class DisplayInfo
    {
        public int Id { get; set; }
        public string ElementGuid { get; set; }
        public string TreeviewName { get; set; }
        public string TreeviewMenuPath { get; set; }
        public int IconIndexMedium { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>
    /// A text written through fnWriteComment before ("pre") or after ("post") the element's code.
    /// </summary>
    public class Message
    {
        public int Id { get; set; }
        public string ElementGuid { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Mql5Message compares this with ==, so the match is case-sensitive: "Post" or null places
        /// the text before the element's code.
        /// </summary>
        public string Position { get; set; }
    }

    public class Tag
    {
        public int Id { get; set; }
        public string ElementGuid { get; set; }
        /// <summary>
        /// An element has at most one Tag, through its single Tag navigation, unlike its list
        /// children.
        /// </summary>
        public string Name { get; set; }
    }

    public class Offset
    {
        public int Id { get; set; }
        public string ElementGuid { get; set; }
    }
}
