using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BLL;
using MT5.Model;

namespace MT5.Engines
{
    /// <summary>
    /// One line of ITL, the lines a drawing is translated into. An ITL table maps the guid of a
    /// function (or loop) to the list of its lines. A line is
    /// <c>Command|Type|ElementGuid|RowType|entry</c>, trailing fields optional:
    /// Command is begin or terminate; Type is element, link or row; RowType (rows) is true or
    /// false; the word entry marks the lines that open and close the function itself. Example:
    /// <c>begin|element|GUID||entry</c>, <c>begin|element|GUID</c>, <c>begin|row||false</c>.
    /// </summary>
    public class ItlData
    {
        public ItlData()
        {
        }

        public ItlData(string itlLine)
        {
            string[] parts = itlLine.Split('|').Select(p => p.Trim()).ToArray();
            Command = parts[0];
            Type = parts.Length > 1 ? parts[1] : "";
            if (parts.Length > 2 && parts[2] != "")
                SetDtoElement(parts[2]);
            RowType = parts.Length > 3 ? parts[3] : "";
            Entry = parts.Length > 4 && parts[4] == "entry";
        }

        public string Command { get; set; }
        public string Type { get; set; }
        public string RowType { get; set; }
        public bool Entry { get; set; }

        /// <summary>
        /// A dtoFunction for functions, systems and loops, a dtoVariable for variables and end
        /// elements, else a dtoElement with its conditions; null when no element has the guid.
        /// </summary>
        public dtoElement Element { get; set; }

        public ItlData SetDtoElement(string key)
        {
            using (var dal = new PlatformDAL<Element>())
            {
                Element element = dal.Table.Where(e => e.ElementGuid == key).FirstOrDefault();
                if (element is Function)
                    Element = new dtoFunction().Set(element as Function);
                else if (element is Variable)
                    Element = new dtoVariable().Set(element as Variable);
                else if (element != null)
                    Element = new dtoElement(key).Set(element);
            }
            return this;
        }
    }

    /// <summary>
    /// Extensions give the MQL5 of element types the engine does not know. The extension for
    /// elements of Type X is X.dll in Utils.GetExtensionDirectory(): its first public class that
    /// implements the asked interface and has a parameterless constructor.
    /// </summary>
    public static class ExtensionService
    {
        public static bool Contains(string type)
        {
            return File.Exists(GetPath(type));
        }

        public static T Get<T>(string type) where T : class
        {
            if (!Contains(type))
                return null;
            Type found = Assembly.LoadFrom(GetPath(type)).GetExportedTypes()
                .FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(System.Type.EmptyTypes) != null);
            return found == null ? null : (T)Activator.CreateInstance(found);
        }

        private static string GetPath(string type)
        {
            return Path.Combine(Utils.GetExtensionDirectory(), type + ".dll");
        }
    }
}
