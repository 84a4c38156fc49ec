using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MT5.Model;

namespace BLL.Engines.Mql5
{
    /// <summary>
    /// A variable: its statement in the flow (Call) and its global declaration.
    /// </summary>
    public class Mql5Variable : Mql5Base
    {
        private dtoVariable m_variable = null;

        public Mql5Variable(dtoElement variable)
            : base(variable)
        {
            m_variable = variable as dtoVariable;
        }

        /// <summary>
        /// False declares the variable without its initial value, as for a buffer array.
        /// </summary>
        public bool SetValue { get; set; } = true;

        public string DataType
        {
            get { return m_variable.DataType; }
        }

        /// <summary>
        /// The value, or the default value when the value is empty.
        /// </summary>
        public string Value
        {
            get { return string.IsNullOrWhiteSpace(m_variable.Value) ? m_variable.DefaultValue : m_variable.Value; }
        }

        public string Call
        {
            get { return string.IsNullOrWhiteSpace(Value) ? "" : Name + " = " + Value + ";"; }
        }

        private static readonly Regex m_constant = new Regex(@"^\s*([-+]?[\w.]+|[CD]?'[^']*'|""[^""]*"")\s*$");

        /// <summary>
        /// Externs are declared as inputs. Globals take constants only, so a value that is an
        /// expression or names another element is left to the variable's Call, and the declaration
        /// takes the default value instead when that is a constant.
        /// </summary>
        public string GetDeclaration(List<Mql5Base> elements)
        {
            string declaration = Mql5Utils.GetMql4DataType(DataType) + " " + Name;
            string value = new[] { Value, m_variable.DefaultValue }.FirstOrDefault(v => v != null && m_constant.IsMatch(v) && !elements.Any(e => e.Name == v.Trim()));
            if (SetValue && value != null)
                declaration += " = " + value;
            return (m_variable.VarType?.ToLower() == "extern" ? "input " : "") + declaration + ";";
        }
    }

    /// <summary>
    /// A loop is stored as a function whose Code is its loop statement, for example
    /// "for(int i = 0; i &lt; 3; i++)"; Code here is that statement around the loop's own lines.
    /// </summary>
    public class Mql5Loop : Mql5Base
    {
        public Mql5Loop(dtoElement loop, List<string> itl = null)
            : base(loop)
        {
            Code = (loop as dtoFunction)?.Code + Environment.NewLine + "{" + Environment.NewLine
                + string.Join(Environment.NewLine, itl ?? new List<string>()) + Environment.NewLine + "}" + Environment.NewLine;
        }

        public string Code { get; }
    }

    /// <summary>
    /// The element's stored messages as calls of fnWriteComment: Position "post" after its code,
    /// any other before it.
    /// </summary>
    public class Mql5Message
    {
        public Mql5Message(dtoElement element)
        {
            using (var dal = new PlatformDAL<Message>())
            {
                foreach (Message m in dal.Table.Where(m => m.ElementGuid == element.ElementGuid).ToList())
                {
                    string call = "fnWriteComment(\"" + m.Text.Replace("\"", "\\\"") + "\");" + Environment.NewLine;
                    if (m.Position == "post")
                        MqlPost += call;
                    else
                        MqlPre += call;
                }
            }
        }

        public string MqlPre { get; } = "";
        public string MqlPost { get; } = "";
    }

    public static class Mql5Utils
    {
        /// <summary>
        /// The MQL5 type of a stored data type: "integer" is int and "boolean" bool; the others are
        /// MQL5 names already.
        /// </summary>
        public static string GetMql4DataType(string dataType)
        {
            string type = (dataType ?? "").Trim().ToLower();
            if (type == "integer")
                return "int";
            if (type == "boolean")
                return "bool";
            return type;
        }
    }

    public static class Mql5FunctionCode
    {
        private static readonly Regex m_prototype = new Regex(@"^\s*(\w+)\s+(\w+)\s*\(([^)]*)\)");

        /// <summary>
        /// Takes Name, ReturnType and Parameters from the prototype at the head of Code, for
        /// example "double fnCalc(int period, double level = 1.5)". A parameter keeps its guid when
        /// one of that name exists.
        /// </summary>
        public static void ParseFunctionPrototype(dtoFunction function)
        {
            Match match = m_prototype.Match(function.Code ?? "");
            if (!match.Success)
                return;
            function.ReturnType = match.Groups[1].Value;
            function.Name = match.Groups[2].Value;
            var parameters = new List<dtoVariable>();
            foreach (string parameter in match.Groups[3].Value.Split(',').Where(p => p.Trim().Length > 0))
            {
                string[] parts = parameter.Split('=');
                string[] words = parts[0].Replace("&", " ").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string name = words[words.Length - 1];
                dtoVariable v = function.Parameters.FirstOrDefault(p => p.Name == name) ?? new dtoVariable() { ElementGuid = Guid.NewGuid().ToString() };
                v.Name = name;
                v.DataType = words[words.Length - 2] + (parts[0].Contains("&") ? "&" : "");
                v.DefaultValue = parts.Length > 1 ? parts[1].Trim() : "";
                v.VarType = "parameter";
                v.FunctionParameterGuid = function.ElementGuid;
                v.DisplayOrder = parameters.Count + 1;
                parameters.Add(v);
            }
            function.Parameters = parameters;
        }
    }
}
