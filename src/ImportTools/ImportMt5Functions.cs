using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BLL;
using MT5.Model;
using Newtonsoft.Json;
using UxDto;

namespace MT5.ImportTools
{
    /// <summary>
    /// Imports functions and enumerations from JSON files. A function file holds one function or
    /// an array of them, each in the form of uxDtoFunction. An enumeration file holds an array of
    /// objects with Name, Value, UserValue, EnumType and DisplayOrder. The platform library is
    /// Data/mt5-platform.json beside the program.
    /// </summary>
    public static class ImportMt5Functions
    {
        /// <summary>
        /// Stores the platform library's functions that are not stored yet (by name and system).
        /// </summary>
        public static void Load()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "mt5-platform.json");
            using (var dal = new PlatformDAL<Function>())
            {
                foreach (uxDtoFunction f in Read(file))
                    if (!dal.Table.Any(s => s.Name == f.Name && s.SystemName == f.SystemName))
                        Utils.Save(f);
            }
        }

        /// <summary>
        /// Stores the file's functions, each replacing a stored one of the same name and system.
        /// </summary>
        public static List<uxDtoFunction> LoadDataByFile(string file)
        {
            List<uxDtoFunction> functions = Read(file);
            for (int i = 0; i < functions.Count; i++)
            {
                uxDtoFunction f = functions[i];
                Utils.SaveFunction(ref f);
                functions[i] = f;
            }
            return functions;
        }

        /// <summary>
        /// Stores the file's enumerations, each replacing a stored one of the same name and value.
        /// </summary>
        public static void LoadEnumsFromFileSystem(string file)
        {
            using (var dal = new ConfigDAL<Enumeration>())
            {
                foreach (Enumeration e in JsonConvert.DeserializeObject<List<Enumeration>>(File.ReadAllText(file)))
                {
                    dal.Table.RemoveRange(dal.Table.Where(s => s.Name == e.Name && s.Value == e.Value));
                    dal.Table.Add(e);
                }
                dal.SaveChanges();
            }
        }

        private static List<uxDtoFunction> Read(string file)
        {
            string json = File.ReadAllText(file).Trim();
            if (json.StartsWith("["))
                return JsonConvert.DeserializeObject<List<uxDtoFunction>>(json);
            return new List<uxDtoFunction> { JsonConvert.DeserializeObject<uxDtoFunction>(json) };
        }
    }
}
