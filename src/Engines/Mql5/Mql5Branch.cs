/*
 * Turns a logic element's conditions into the opening of an MQL if statement, leaving an open
 * brace that GetMqlRow later closes or turns into an else branch. Each condition becomes one
 * parenthesized comparison, joined to the next by && or ||. Cross-up and cross-down operators
 * expand into a comparison of the current value with the value one shift further back. For a
 * function operand, that earlier form comes from looking the function up in the platform store and
 * generating its call with the shift parameter raised by one.
 */
using ExtensionInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using UxDto;

namespace BLL.Engines.Mql5
{
    public class Mql5Branch : Mql5Base, INativeCode
    {
        public Mql5Branch(dtoElement element)
            : base (element)
        {
            m_branch = element;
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
            get { return GetMqlLogicCall(); }
        }

        /// <summary>
        /// Returns the if header with an open brace. When there are no conditions, or any operand
        /// still equals EnterOrChoose, the result is a warning comment plus "if( 0 != 0 )" and an
        /// open brace. That block never runs, but it keeps the brace count the same as a configured
        /// branch.
        /// </summary>
        private string GetMqlLogicCall()
        {
            string mql_logic = string.Empty;
            string comment = string.Empty;
            string condition = string.Empty;
            String generatedCode = string.Empty;
            bool conditionFlag = false;

            // generate mql conditions
            if (m_branch.Conditions.Count > 0 )
            {
                conditionFlag = true;
                foreach (dtoCondition it in m_branch.Conditions)
                {
                    if (it.LeftOperand == EnterOrChoose)
                    {
                        conditionFlag = false;
                        break;
                    }
                    if (it.RightOperand == EnterOrChoose)
                    {
                        conditionFlag = false;
                        break;
                    }
                }
            } 
            if (conditionFlag == false)
            {
                mql_logic = "// Logic " + m_branch.Name + " not configured correctly. Open and configure the element for mql code generation" + Environment.NewLine;
                mql_logic += "if( 0 != 0 )\n{\n" ;
                return mql_logic;
            }
            // Conditions are appended in list order and each carries its own connector. For
            // example, a > b AND c < d reads "( a > b ) && ( c < d )".
            foreach (var it in m_branch.Conditions)
                generatedCode += GetMqlLogicCondition(it);

            if (condition != string.Empty)
                mql_logic += "if ( " + generatedCode + " )\n{\n" + condition + "\n}\n";

            mql_logic += "if ( ";
            mql_logic += generatedCode;
            mql_logic += ")";
            mql_logic +=  Environment.NewLine + "{" + Environment.NewLine;

            return comment + mql_logic;
        }
        /// <summary>
        /// Returns "(" + open parentheses + comparison + close parentheses + ")", followed by "
        /// &amp;&amp; " or " || " from NextOperation, ignoring case; any other NextOperation adds
        /// nothing. An unconfigured operand instead logs, adds a warning line to Comment and
        /// returns "false".
        /// </summary>
        private string GetMqlLogicCondition(dtoCondition condition)
        {
            string mql_logic = string.Empty;
            string temp_mql = string.Empty;
            string left_operand = condition.LeftOperand;
            string right_operand = condition.RightOperand;
            bool configured = true;

            if (left_operand == EnterOrChoose)
                configured = false;
            if (right_operand == EnterOrChoose)
                configured = false;
            if (configured == false)
            {
                Utils.Log(_T("Condition not configured correctly"));
                this.Comment += "\n// Warning: Condition below not configured correctly";
                mql_logic += "false";
                return mql_logic;
            }
            temp_mql = string.Empty;

            // The counts group conditions across the list. One open parenthesis on the first
            // condition and one close parenthesis on the second give "(( a > b ) && ( c < d ))".
            string open_parenthesis = GetMqlOpenParenthesis(condition.NumOpenParenthesis);
            string close_parenthesis = GetMqlCloseParenthesis(condition.NumCloseParenthesis);

            // Processing the open and close parenthesis
            //--------------------------------------------------------------------------------
            if ((condition.Operator.ToUpper() == "CROSS_UP") ||
                (condition.Operator.ToUpper() == "CROSS_DOWN"))
            {
                temp_mql += open_parenthesis + " " + GetMqlCrossOver(condition) + " " + close_parenthesis;
            }
            else
            {
                temp_mql = temp_mql + open_parenthesis + " " + left_operand + " "
                        + GetMqlOperator(condition.Operator) + " " + right_operand + " " + close_parenthesis;
            }

            mql_logic = mql_logic + "(" + temp_mql + ")";

            if (condition.NextOperation.ToUpper() == "AND")
                mql_logic += " && ";
            else if (condition.NextOperation.ToUpper() == "OR")
                mql_logic += " || ";

            return mql_logic;
        }
        private string GetMqlOpenParenthesis(int count)
        {
            string parenthesis = string.Empty;
            for (int i = 0; i < count; ++i)
                parenthesis += "(";
            return parenthesis;
        }
        private string GetMqlCloseParenthesis(int count)
        {
            string parenthesis = string.Empty;
            for (int i = 0; i < count; ++i)
                parenthesis += ")";
            return parenthesis;
        }
        /// <summary>
        /// Maps an operator name, compared with exact case, to its MQL symbol. CROSS_UP, CROSS_DOWN
        /// and unknown names give an empty string; cross operators are expanded by GetMqlCrossOver
        /// instead.
        /// </summary>
        public static string GetMqlOperator(string _operator)
        {
            string value = string.Empty;

            switch (_operator)
            {
                case ("EQUAL_TO"):
                    value = "==";
                    break;
                case ("GREATER_THAN"):
                    value = ">";
                    break;
                case ("GREATER_THAN_EQUAL"):
                    value = ">=";
                    break;
                case ("CROSS_DOWN"):
                    break;
                case ("CROSS_UP"):
                    break;
                case ("LESS_THAN"):
                    value = "<";
                    break;
                case ("LESS_THAN_EQUAL"):
                    value = "<=";
                    break;
                case ("NOT_EQUAL_TO"):
                    value = "!=";
                    break;
            }
            return value;
        }
        /// <summary>
        /// CROSS_UP needs left above right now and left below right one shift back; CROSS_DOWN is
        /// the reverse. Example: "Close[0]" crossing up "Open[0]" gives "( ( Close[0] &gt; Open[0]
        /// ) &amp;&amp; ( Close[0+1] &lt; Open[0+1]) )".
        /// </summary>
        private string GetMqlCrossOver(dtoCondition condition)
        {
            string result = string.Empty;
            string leftNow = string.Empty;
            string leftBefore = string.Empty;
            string rightNow = string.Empty;
            string rightBefore = string.Empty;

            GetMqlCrossOverOperand(condition.LeftOperand, ref leftNow, ref leftBefore);
            GetMqlCrossOverOperand(condition.RightOperand, ref rightNow, ref rightBefore);

            if (condition.Operator.ToUpper() == "CROSS_UP")
                result += "( ( " + leftNow + " > " + rightNow + " ) && ( " + leftBefore + " < " + rightBefore + ") )";
            else if (condition.Operator.ToUpper() == "CROSS_DOWN")
                result += "( ( " + leftNow + " < " + rightNow + " ) && ( " + leftBefore + " > " + rightBefore + ") )";

            return result;
        }
        /// <summary>
        /// Fills first with the operand as it stands and second with its form one shift back. Both
        /// start as the trimmed operand, which is what remains when no rule applies. An operand
        /// with '[' after its first character is only treated as a price series; an operand without
        /// one is looked up as a function.
        /// </summary>
        private bool GetMqlCrossOverOperand(string operand, ref string first, ref string second)
        {
            int leftBracket = 0;
            int rightBracket = 0;
            string shift = "1";
            string value = operand.Trim();
            string[] mql4Names = { "High", "Low", "Open", "Close", "Volume" };

            first = value;
            second = value;

            // IndexOf gives -1 when there is no '[', and a '[' at index 0 is treated as absent
            // too. A missing or misplaced ']' keeps shift "1" and the full text as the name, which
            // then fails the series-name check.
            leftBracket = value.IndexOf('[');
            if (leftBracket > 0)
            {
                rightBracket = value.IndexOf(']');
                if (rightBracket > 0 && rightBracket > leftBracket)
                {
                    shift = value.Substring(leftBracket + 1, rightBracket - (leftBracket + 1)).Trim();
                    value = value.Substring(0, leftBracket).Trim();
                }

                // Only these series names, with exact case, get the shifted pair; for example,
                // "High[2]" gives "High[2]" and "High[2+1]". Any other bracketed operand returns
                // false with both outputs left as the original text.
                if (mql4Names.Contains(value))
                {
                    first = value + "[" + shift + "]";
                    second = value + "[" + shift + "+1]";
                    return true;
                }
                return false;
            }
            // now deal with functions used as operands
            string systemGuid = ProgramMain.Program.SelectedSystemGuid;
            // Functions are stored without the leading underscore that their return variables
            // carry, so "_RSI" is looked up as "RSI" within the selected system.
            string firstFunctionName = first.StartsWith("_")? first.Remove(0, 1) : first;      // removing the underscore prefix
            using (var platform = new MT5.Model.PlatformDAL<MT5.Model.Function>())
            {
                var newFunc = platform.Table.Where(el => el.SystemGuid == systemGuid && el.Name == firstFunctionName).FirstOrDefault();
                if (newFunc != null)
                {
                    var fpar = new dtoFunction(newFunc, "");
                    // Without a parameter named shift, compared without case, the function has no
                    // earlier bar and the operand is kept as it is.
                    var shiftParam = fpar.Parameters.Where(p => p.Name.ToLower() == "shift").FirstOrDefault();
                    if (shiftParam == null)
                        return false;
                    // The shift value text gets "+1" appended. The void return type means the
                    // generated call names no return variable. Semicolons are stripped so the call
                    // can sit inside the condition.
                    shiftParam.Value = shiftParam.Value + "+1";
                    fpar.ReturnType = "void";
                    var mFunc = new Mql5Function(fpar, null);
                    second = mFunc.Call.Replace(";", "");

                    return true;
                }
            }
            return false;
        }

        private dtoElement m_branch = null;
        /// <summary>
        /// The placeholder an operand holds until the user enters or picks a value. It is compared
        /// as translated text, so operands must carry the same translation.
        /// </summary>
        private string EnterOrChoose = Utils._T("enter a value or choose", "");

        /// <summary>
        /// Emits the brace text between branch rows. For the "false" row, "begin" closes the if
        /// block and opens else, and "terminate" closes the block; every other combination returns
        /// an empty string.
        /// </summary>
        public static string GetMqlRow(string rowType, string command)
        {
            String rv = "";
            if (rowType == "false")
            {
                if (command == "begin")
                {
                    rv = "}" + Environment.NewLine + "else" + Environment.NewLine + "{" +Environment.NewLine;
                }
                else if (command == "terminate")
                {
                    rv = "}" + Environment.NewLine;
                }
            }
            return rv;
        }
    }
}
