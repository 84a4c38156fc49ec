/*
 * Abstract contract for a code generator: GetCode turns a table of ITL line lists into native
 * source, and the protected writers each append one section to a shared StringBuilder.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ProgramMain;

namespace BLL.Engines
{
    public abstract class NativeCodeEngineBase
    {
        /// <summary>
        /// To use EA EB.
        /// </summary>
        /// <param name="itlTable"></param>
        /// <returns></returns>
        public abstract string GetCode(Hashtable itlTable);
        protected abstract void GetHeader(StringBuilder mqlCode);
        protected abstract void GetIncludes(StringBuilder mqlCode);
        protected abstract void GetDLLs(StringBuilder mqlCode);
        protected abstract void GetDefines(StringBuilder mqlCode);
        protected abstract void GetInputs(StringBuilder mqlCode);
        protected abstract void GetVariables(StringBuilder mqlCode);
        protected abstract void GetPreDefinedFunctions(StringBuilder mqlCode);
        protected abstract void GetFunctions(StringBuilder mqlCode);
        /// <summary>
        /// GetManagers is the only member that takes a list of objects rather than the text
        /// builder.
        /// </summary>
        protected abstract void GetManagers(List<object> list);
    }
}
