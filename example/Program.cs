using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BLL;
using BLL.Engines;
using UxDto;

namespace Example
{
    /// <summary>
    /// Plays the shell's part: imports a system archive, writes its flowchart XML, generates its
    /// MQL5 from ITL lines and compiles it. Usage: Example.exe [archive.vts|folder] [file.itl]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string archive = args.Length > 0 ? args[0] : Path.Combine(baseDir, "sample", "archive");
            string itlFile = args.Length > 1 ? args[1] : Path.Combine(baseDir, "sample", "system.itl");

            // 1. The databases are the App.config's; the culture is the user's.
            ProgramMain.Program.Culture = "en";

            // 2. The platform functions of the tree (stores the shipped library on first use).
            Console.WriteLine("== Platform functions");
            foreach (uxDtoFunction f in Utils.GetTreeViewFunctions())
                Console.WriteLine(f.Name + " (" + f.FunctionTypeType + ")");

            // 3. A folder of JSON entries is zipped into a system archive first.
            if (Directory.Exists(archive))
            {
                string zip = Path.Combine(Path.GetTempPath(), Path.GetFileName(archive.TrimEnd('/')) + ".vts");
                File.Delete(zip);
                ZipFile.CreateFromDirectory(archive, zip);
                archive = zip;
            }
            uxDtoFunction system = Utils.LoadJsonFile(archive);
            Console.WriteLine("== Imported system: " + system.Name);

            // 4. The flowchart XML of the system's drawing.
            dtoFunction dto = ProgramMain.Program.Mapper.Map<dtoFunction>(Utils.GetSystem(ProgramMain.Program.SelectedSystemGuid));
            var progress = new Progress<BuildProgress>();
            Console.WriteLine("== Flowchart XML");
            Console.WriteLine(new cXmlEngine(progress, 1, 2).GetXml(dto));

            // 5. The MQL5 program from the ITL lines: "[guid]" starts the lines of that function.
            var itlTable = new Hashtable();
            List<string> lines = null;
            foreach (string line in File.ReadAllLines(itlFile))
            {
                if (line.StartsWith("["))
                    itlTable[line.Trim('[', ']', ' ')] = lines = new List<string>();
                else if (line.Trim().Length > 0 && !line.StartsWith("#"))
                    lines.Add(line);
            }
            string mql = new Mql5Engine().GetCode(itlTable);
            string mqlFile = Path.Combine(Path.GetTempPath(), system.Name + ".mq5");
            File.WriteAllText(mqlFile, mql);
            Console.WriteLine("== MQL5 (" + mqlFile + ")");
            Console.WriteLine(mql);

            // 6. Compile with the compiler stand-in.
            string stdout = "", stderr = "", log = "";
            bool ran = vProcess.Compile(Path.Combine(baseDir, "Mql5Compiler.exe"), "/compile:\"" + mqlFile + "\"", mqlFile, ref stdout, ref stderr, false, ref log);
            Console.WriteLine("== Compiler log");
            Console.WriteLine(log);
            return ran && log.Contains("\n0 error(s)") ? 0 : 1;
        }
    }
}
