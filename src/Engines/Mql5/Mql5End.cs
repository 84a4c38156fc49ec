/*
 * Produces the return statement that ends a generated function, taking the data type and value
 * from the end element, which must be a dtoVariable for Call to work.
 */
using ExtensionInterfaces;
using System;
using System.Collections.Generic;
using UxDto;

namespace BLL.Engines.Mql5
{
    public class Mql5End : Mql5Base, INativeCode
    {
        private dtoVariable m_variable = null;

        public Mql5End(dtoElement end)
            : base(end)
        {
            m_variable = end as dtoVariable;
        }
        public List<uxDtoElement> Dependencies
        {
            get 
            {
                return new List<uxDtoElement>();
            }
        }

        public string Declaration
        {
            get { return ""; }
        }

        public string Prototype
        {
            get { return ""; }
        }

        public string Code
        {
            get { return ""; }
        }

        public string Call
        {
            // Example: DataType "void" gives "return;", and DataType "double" with Value "x" gives
            // "return (x);".
            get { return "return " + (m_variable.DataType.ToLower() == "void" ? "" : "(" + m_variable.Value + ")") + ";"; }
        }
    }
}
