// Stand-in for the MQL5 compiler, a Windows program of the MetaTrader 5 trading platform.
// Started as: Mql5Compiler.exe /compile:"path/file.mq5" /log:"path/file.log"
// It does not compile. It checks the source and writes to the log and to stdout: the file name,
// line count, number of top-level function definitions, whether braces and parentheses balance
// (ignoring string and char literals and comments), then "N error(s), 0 warning(s)" with each
// fault on a line before it. Exit code 0 when there is no fault, 1 otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Mql5Compiler
{
    public static class Program
    {
        // A definition head: a type, a name and an argument list, e.g. "void OnTick()".
        private static readonly Regex m_functionHead = new Regex(
            @"[A-Za-z_][\w<>]*[\s\*&]+[A-Za-z_][\w:~]*\s*\(.*\)\s*(const\s*)?$", RegexOptions.Singleline);

        public static int Main(string[] args)
        {
            string source = null;
            string log = null;
            foreach (string arg in args)
            {
                string a = arg.Trim().Trim('"').Trim();
                if (a.StartsWith("/compile:", StringComparison.OrdinalIgnoreCase))
                    source = Unquote(a.Substring(9));
                else if (a.StartsWith("/log:", StringComparison.OrdinalIgnoreCase))
                    log = Unquote(a.Substring(5));
            }

            var report = new StringBuilder();
            var errors = new List<string>();
            if (string.IsNullOrEmpty(source))
                errors.Add("missing /compile:\"file.mq5\" argument");
            else if (!File.Exists(source))
                errors.Add("source file not found: " + source);
            else
                Check(source, report, errors);

            foreach (string e in errors)
                report.AppendLine("error: " + e);
            report.AppendLine(errors.Count + " error(s), 0 warning(s)");

            Console.Write(report.ToString());
            if (!string.IsNullOrEmpty(log))
            {
                try
                {
                    File.WriteAllText(log, report.ToString());
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("cannot write log " + log + ": " + ex.Message);
                    return 1;
                }
            }
            return errors.Count == 0 ? 0 : 1;
        }

        private static string Unquote(string s)
        {
            return s.Trim().Trim('"').Trim();
        }

        /// <summary>Reports on one source file, adding each fault to errors.</summary>
        private static void Check(string path, StringBuilder report, List<string> errors)
        {
            string text = File.ReadAllText(path);
            string code = StripLiterals(text);
            int lines = text.Length == 0 ? 0 : text.TrimEnd('\n').Split('\n').Length;

            report.AppendLine("file: " + Path.GetFileName(path));
            report.AppendLine("lines: " + lines);
            report.AppendLine("functions: " + CountFunctions(code));
            report.AppendLine("braces: " + Balance(code, '{', '}', "braces", errors));
            report.AppendLine("parentheses: " + Balance(code, '(', ')', "parentheses", errors));
        }

        /// <summary>Blanks string and char literals and comments, keeping line breaks.</summary>
        private static string StripLiterals(string text)
        {
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                int end = i;
                if (c == '"' || c == '\'')
                {
                    end = i + 1;
                    while (end < text.Length && text[end] != c && text[end] != '\n')
                        end += text[end] == '\\' ? 2 : 1;
                    end = Math.Min(end + 1, text.Length);
                }
                else if (c == '/' && next == '/')
                {
                    end = text.IndexOf('\n', i);
                    if (end < 0)
                        end = text.Length;
                }
                else if (c == '/' && next == '*')
                {
                    end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? text.Length : end + 2;
                }
                if (end == i)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                for (; i < end; i++)
                    sb.Append(text[i] == '\n' ? '\n' : ' ');
            }
            return sb.ToString();
        }

        /// <summary>Counts "type name(args) {" heads at brace depth 0, skipping # lines.</summary>
        private static int CountFunctions(string code)
        {
            int count = 0;
            int depth = 0;
            var head = new StringBuilder();
            foreach (string line in code.Split('\n'))
            {
                if (depth == 0 && line.TrimStart().StartsWith("#"))
                    continue;
                foreach (char c in line + "\n")
                {
                    if (c == '{')
                    {
                        if (depth == 0 && m_functionHead.IsMatch(head.ToString().Trim()))
                            count++;
                        depth++;
                        head.Length = 0;
                    }
                    else if (c == '}')
                    {
                        depth = Math.Max(0, depth - 1);
                        head.Length = 0;
                    }
                    else if (c == ';' && depth == 0)
                        head.Length = 0;
                    else if (depth == 0)
                        head.Append(c);
                }
            }
            return count;
        }

        /// <summary>Describes how open and close pair up, adding a fault when they do not.</summary>
        private static string Balance(string code, char open, char close, string name, List<string> errors)
        {
            int opens = 0;
            int closes = 0;
            int line = 1;
            int strayLine = 0;
            foreach (char c in code)
            {
                if (c == '\n')
                    line++;
                else if (c == open)
                    opens++;
                else if (c == close && ++closes > opens && strayLine == 0)
                    strayLine = line;
            }
            string counts = opens + " '" + open + "' and " + closes + " '" + close + "'";
            if (opens != closes)
                errors.Add("unbalanced " + name + ": " + counts);
            else if (strayLine != 0)
                errors.Add("unbalanced " + name + ": '" + close + "' on line " + strayLine + " has no matching '" + open + "'");
            else
                return "balanced (" + counts + ")";
            return "unbalanced (" + counts + ")";
        }
    }
}
