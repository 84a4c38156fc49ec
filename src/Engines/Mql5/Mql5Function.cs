/*
 * Wraps one function element for MQL5 generation: its body text (MQL), its prototype and the text
 * that calls it. The constructor picks the body, replaces it with the prototype plus supplied
 * lines when those are given, then fills dependency tags in the body with calls built from each
 * dependency's template. Functions tagged as mt5 indicators work in two steps: OnInitCode creates
 * the handle once, and Call reads the latest value from the indicator buffer into the return
 * variable. Native snippets get no body; their text is placed at the call site instead.
 */
using ExtensionInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using UxDto;

namespace BLL.Engines.Mql5
{
    public class Mql5Function : Mql5Base, INativeCode
    {
        private String m_mql;

        private dtoFunction m_function = null;
        private string m_returnVariableName = "";
        private bool m_isIndicator = false;

        public Mql5Function(dtoElement function, List<String> itlMql = null) : base (function)
        {
            m_function = function as dtoFunction;
            // A non-void function "RSI" returns into a variable named "_RSI". The indicator handle
            // name in getCall relies on this prefix.
            m_returnVariableName = m_function.ReturnType == "void" ? "" : "_" + m_function.Name;
            if (m_function.CodeType == "native-snippet")
                MQL = "";
            else
                MQL = m_function.Code;
            if (function.Tag != null && function.Tag.Name == "mt5-indicator")
                m_isIndicator = true;
            // Supplied lines replace the stored code with a body placed under the prototype.
            if (itlMql != null)
            {
                MQL = Prototype + Environment.NewLine + "{" + Environment.NewLine;
                MQL += String.Join(Environment.NewLine, itlMql.ToArray());
                MQL += Environment.NewLine + "}" + Environment.NewLine;
            }
            // Runs last so that tags are replaced in whichever body was chosen above.
            InsertDependencyCalls();
        }

        public bool IsIndicator
        {
            get
            {
                return m_isIndicator;
            }
        }

        public List<uxDtoElement> Dependencies
        {
            get
            {
                return new List<uxDtoElement>();
            }
        }
        public string LibraryFunctionName
        {
            get { return m_function.LibraryFunctionName; }
        }
        public Mql5Variable ReturnVariable
        {
            get 
            {   
                String retType = m_function.ReturnType;
                // Indicator values come from CopyBuffer, so the return variable is a double
                // whatever the stored return type.
                if (IsIndicator) retType = "double";
                return new Mql5Variable( new dtoVariable() { Name = m_returnVariableName, DataType = retType }); 
            }
        }

        public String BufferName
        {
            get
            {
                return "_buffer_" + m_function.Name;
            }
        }

        public String ShiftValue
        {
            get
            {
                String shift = "1";
                // Matches the parameter named exactly "shift"; without one the shift is "1".
                var dtoVar = Parameters.Where(p => p.Name == "shift").FirstOrDefault();
                if (dtoVar != null)
                    shift = dtoVar.Value;
                return shift;
            }
        }

        public Mql5Variable GetBufferVariable
        {
            get
            {
                // The buffer array that Call's CopyBuffer fills; declared with room for shift + 1
                // values.
                var mqlVar = new Mql5Variable(new dtoVariable() { Name = BufferName + "[" + ShiftValue + " + 1]", DataType = "double" });
                mqlVar.SetValue = false;
                return mqlVar;
            }
        }

        public String HandleName
        {
            get
            {
                return "_handle_" + m_function.Name;
            }
        }
        public Mql5Variable HandleVariable
        {
            get
            {
                return new Mql5Variable(new dtoVariable() { Name = HandleName, DataType = "integer" });
            }
        }

        public String OnInitCode
        {
            get
            {
                // Only an indicator's handle-creating call belongs in OnInit; other functions
                // return an empty string.
                if (m_isIndicator)
                    return getCall();
                else
                    return "";
            }
        }

        public string Prototype
        {

            get
            {
                // An empty ReturnType becomes void. Parameters follow DisplayOrder with types
                // mapped for MQL, and the trailing comma is dropped, so a function with no
                // parameters gives "void Name()".
                string _return = string.IsNullOrEmpty(m_function.ReturnType) ? "void" : m_function.ReturnType;
                string parameters = "";
                foreach (dtoVariable dtoVar in m_function.Parameters.OrderBy(p => p.DisplayOrder))
                    parameters += Mql5Utils.GetMql4DataType(dtoVar.DataType) + " " + dtoVar.Name + ",";
                if (parameters.Length > 0)
                    parameters = parameters.Substring(0, parameters.Length - 1);
                return _return + " " + m_function.Name + "(" + parameters.Trim() + ")";
            }
        }

        public string Declaration
        {
            get { return ""; }
        }

        public string Code
        {
            get { return this.GeneratedCode; }
        }

        public string Call
        {
            get
            {

                // Copies one value from buffer 0, starting at ShiftValue, into the return
                // variable; if CopyBuffer returns -1 the variable keeps its earlier value.
                // Example: "RSI" with shift "2" gives "if(CopyBuffer(_handle_RSI, 0,2, 1,
                // _buffer_RSI) != -1)" followed by "_RSI = _buffer_RSI[0];".
                if (m_isIndicator)
                    return "if(CopyBuffer(" + HandleName + ", 0," + ShiftValue + ", 1, " + BufferName + ") != -1)\n " +
                        m_returnVariableName + " = " + BufferName + "[0];\n";
                else
                    return getCall();
            }
        }

        private void remapParameters()
        {
        }

        /// <summary>
        /// Builds "ret = Name(args);", or returns the snippet text unchanged for a native snippet.
        /// </summary>
        private string getCall()
        {
            bool skipShift = false;
            if (IsIndicator) skipShift = true;

            string _return = "";
            if (m_function.CodeType == "native-snippet")
            {
                _return = m_function.Code;
            }
            else
            {
                remapParameters();
                String returnName = m_returnVariableName;
                // For an indicator, the call creates the handle: "_handle" + "_RSI" gives
                // "_handle_RSI", the same name as HandleName.
                if (IsIndicator)
                    returnName = "_handle" + m_returnVariableName;
                string ret = returnName == "" ? "" : returnName + " = ";

                // offsetting param values

                var doubles = m_function.Parameters.Where(i => i.DataType == "double" && i.Name.StartsWith("d")).ToList();
                if (doubles != null)
                {
                    foreach (dtoVariable dvar in doubles)
                    {
                        var iname = dvar.Name.Remove(0, 1);
                        var ivar = m_function.Parameters.Where(i => i.DataType == "int" && i.Name == iname).FirstOrDefault();
                        if (ivar != null)
                        {
                            if (!IsOffset(dvar))
                            {
                                ivar.Value = dvar.Value;
                                dvar.Value = "0";
                            }
                        }
                    }
                }

                string parameters = "";
                // Arguments follow DisplayOrder, not list order, as the prototype does.
                foreach (dtoVariable dtoVar in  m_function.Parameters.OrderBy(p => p.DisplayOrder))
                {
                    // Indicators take their shift through CopyBuffer, so shift is left out of the
                    // handle-creating call.
                    if (!(skipShift && dtoVar.Name == "shift"))
                        parameters += new Mql5Variable(dtoVar).Value + ",";
                }
                if (parameters.Length > 0)
                    parameters = parameters.Substring(0, parameters.Length - 1);
                // LibraryFunctionName, when set, replaces the function name in the call.
                _return = ret.Trim() + ( string.IsNullOrEmpty(m_function.LibraryFunctionName) ? m_function.Name : m_function.LibraryFunctionName ) + "(" + parameters.Trim() + ");";
            }
            return _return;
        }

        /// <summary>
        /// True when the first NVP whose name starts with "offset value", ignoring case, also has
        /// that text as its value. With no such NVP, the null result throws on ToString, the
        /// exception is caught, and false is returned.
        /// </summary>
        private bool IsOffset( dtoVariable var)
        {
            try
            {
                string value = var.NVPs.Where(n => n.Name.ToLower().StartsWith("offset value")).Select( n => n.Value).FirstOrDefault().ToString();
                if (value.ToLower() == "offset value")
                    return true;
            }
            catch( Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Hides the base property, so GeneratedCode and Code read and write MQL through this type
        /// rather than the base field.
        /// </summary>
        public new String GeneratedCode
        {
            get { return MQL; }
            set { MQL = value; }
        }

        public string MQL
        {
            get { return m_mql; }
            set { m_mql = value; }
        }

        private String GetValue(dtoVariable dtoVar)
        {
            String v = string.IsNullOrWhiteSpace(dtoVar.Value) ? dtoVar.DefaultValue : dtoVar.Value;
            return v;
        }

        public new String CodeType
        {
            get { return m_function.CodeType; }
            set { m_function.CodeType = value; }
        }
        public bool IsEntry
        {
            get { return m_function.bEntryPoint; }
        }
        public String NativeCode
        {
            get { return m_function.Code; }
            set { m_function.Code = value; }
        }
        public List<dtoVariable> Parameters
        {
            get
            {
                return m_function.Parameters;
            }
        }
        private void InsertDependencyCalls()
        {
            // Empty bodies, such as native snippets, are left alone. For each dependency with a
            // TagName, every occurrence of the tag becomes "Name ( v1,v2 );" built from its
            // comma-separated template, or nothing when the template is blank. Example: Name
            // "Alert" with template "L:1,V:x" gives "Alert ( 1,x );".
            if (!String.IsNullOrEmpty(MQL))
            {
                foreach (DependencyData dd in DependentData)
                {
                    if (!String.IsNullOrEmpty(dd.TagName))
                    {
                        String txt = "";
                        if (!String.IsNullOrWhiteSpace(dd.Template))
                        {
                            txt = dd.Name + " ( ";
                            String[] parts = dd.Template.Split(',');
                            foreach (String val in parts)
                            {
                                txt += GetValue(val) + ",";
                            }
                            txt = txt.Substring(0, txt.Length - 1);
                            txt += " );" + Environment.NewLine;
                        }
                        MQL = MQL.Replace(dd.TagName, txt);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves one template entry by prefix. "L:" and "V:" are removed to leave the text
        /// itself. "O:" names an Expert Advisor option matched without case, whose trimmed value
        /// (or default when the value is blank) is used, falling back to the name. Anything else is
        /// returned as is.
        /// </summary>
        private String GetValue(String val)
        {
            if (val.StartsWith("L:"))
            {
                return val.Replace("L:", "");
            }
            else if (val.StartsWith("O:"))
            {
                String name = val.Replace("O:", "");
                Options o = new Options();
                var options = o.GetAll().Where(i => i.Category == "Expert Advisor").ToList();
                var bestBet = options.Where(i => i.Name.ToLower() == name.ToLower()).FirstOrDefault();
                if (bestBet != null)
                {
                    String dv = string.IsNullOrWhiteSpace(bestBet.Value) ? bestBet.DefaultValue : bestBet.Value;
                    return dv.Trim();
                }
                else
                    return name;
            }
            else if (val.StartsWith("V:"))
            {
                return val.Replace("V:", "");
            }
            return val;
        }
    }
}
