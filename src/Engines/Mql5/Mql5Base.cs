/*
 * Wraps one diagram element for MQL5 code generation, keeping its name, type, GUID and comment,
 * and turns each of the element's dependencies into a DependencyData. Convert picks the wrapper
 * class from the element's type string. DependencyData splits a dependency's packed type and data
 * strings into separate fields. Subclasses keep their output in the GeneratedCode text.
 */
using ExtensionInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using UxDto;
namespace BLL.Engines.Mql5
{
    public class Mql5Base
    {
        protected List<Mql5Base> m_dependencies = new List<Mql5Base>();
        
        private dtoElement m_baseElement = null;
        private String m_comment = "";
        protected String m_generatedMql = "";
        private List<DependencyData> m_dependentData = new List<DependencyData>();
        /// <summary>
        /// Needs a non-null element. Its comment is read once here, so setting Comment later
        /// changes only this wrapper. Each dependency becomes one DependencyData, in list order.
        /// </summary>
        public Mql5Base(dtoElement element)
        {
            m_baseElement = element;
            m_comment = m_baseElement.Comment;
            foreach (dtoDependency d in element.Dependencies)
            {
                DependentData.Add(new DependencyData(d));
            }
        }
        /// <summary>
        /// Maps the element's type string, compared with exact case, to a wrapper: "start" and
        /// "logic" get a plain Mql5Base, "variable" and "end" get an Mql5Variable, and the function
        /// kinds get an Mql5Function. Any other type is logged and null is returned, so callers
        /// must handle null.
        /// </summary>
        protected Mql5Base Convert(dtoElement element)
        {
            Mql5Base rv = null;
            switch (element.Type)
            {
                case "start":
                case "logic":
                    rv = new Mql5Base(element);
                    break;
                case "variable":
                case "end":
                    rv = new Mql5Variable(element);
                    break;
                case "system":
                case "function":
                case "function-drawing":
                case "function-mql":
                case "function-platform":
                case "function-icustom":
                    rv = new Mql5Function(element);
                    break;
                default:
                    Utils.Log("unsupported element type: " + element.Type + " for guid: " + element.ElementGuid);
                    break; 
            }
            return rv;
        }
        public List<DependencyData> DependentData
        {
            get { return m_dependentData; }
        }
        public String Comment
        {
            get { return m_comment; }
            set { m_comment = value; }
        }
        public String AutoComment
        {
            get 
            { 
                // Example: an element of type "logic" named "Check" gives "//logic Check".
                return "//" + m_baseElement.Type + " " + m_baseElement.Name; 
            }
        }
        public String _T(String text)
        {
            return Utils._T(text, "");
        }
        public String Name
        {
            get { return m_baseElement.Name; }
        }
        public String ElementType
        {
            get { return m_baseElement.Type; }
        }
        /// <summary>
        /// Always empty here. Mql5Function hides this property and GeneratedCode with its own
        /// versions, so the value read depends on the type of the reference used.
        /// </summary>
        public String CodeType
        {
            get { return ""; }
        }
        public String Guid
        {
            get { return m_baseElement.ElementGuid; }
        }
        public String GeneratedCode
        {
            get { return m_generatedMql; }
            set { m_generatedMql = value; }
        }
    }
    public class DependencyData
    {
        public DependencyData( dtoDependency dtoDep )
        {
            Name = dtoDep.Name;
            ElementGuid = dtoDep.ElementGuid;
            DependencyGuid = dtoDep.DependencyGuid;
            // Type is split on ':' into element type and data type. For example, "variable:double"
            // gives ElementType "variable" and DataType "double"; a Type without ':' sets only
            // ElementType.
            if (string.IsNullOrWhiteSpace(dtoDep.Type) == false)
            {
                var parts = dtoDep.Type.Split(':');
                if (parts.Count() >= 1) ElementType = parts[0].Trim();
                if (parts.Count() >= 2) DataType = parts[1].Trim();
            }
            if ( String.IsNullOrWhiteSpace(dtoDep.Data) == false)
            {
                // For an "include" dependency the whole Data string is kept as Include, and it is
                // still parsed below like any other.
                if (dtoDep.Name == "include")
                    Include = dtoDep.Data;
                // Data holds '|'-separated key=value parts whose keys are matched by prefix,
                // ignoring case. A part without '=' sets an empty value, text after a second '='
                // is dropped, and a later part for the same key overwrites an earlier one.
                // Example: "value=3|tag=#A#|template=L:1,V:x" gives Value "3", TagName "#A#" and
                // Template "L:1,V:x".
                var parts = dtoDep.Data.Split('|');
                foreach (String part in parts)
                {
                    if (part.ToLower().StartsWith("value"))
                    {
                        var subparts = part.Split('=');
                        Value = subparts.Count() < 2 ? "" : subparts[1].Trim();
                    }
                    else if (part.ToLower().StartsWith("tag"))
                    {
                        var subparts = part.Split('=');
                        TagName = subparts.Count() < 2 ? "" : subparts[1].Trim();
                    }
                    else if (part.ToLower().StartsWith("template"))
                    {
                        var subparts = part.Split('=');
                        Template = subparts.Count() < 2 ? "" : subparts[1].Trim();
                    }
                    else if (part.ToLower().StartsWith("comment"))
                    {
                        var subparts = part.Split('=');
                        Comment = subparts.Count() < 2 ? "" : subparts[1].Trim();
                    }
                }
            }
        }
        public String Include { get; set; }
        public String ElementGuid { get; set; }
        public String DependencyGuid { get; set; }
        public String DataType { get; set; }
        public String ElementType { get; set; }
        public String Name { get; set; }
        public String Data { get; set; }
        public String Value { get; set; }
        public String TagName { get; set; }
        public String Template { get; set; }
        public String Comment { get; set; }
        public override string ToString()
        {
            return Name + ":" + Comment;
        }
    }
}
