/*
 * Serializes a function's flow diagram into an XML fragment: a root element, a FUNCTION element
 * with the function's attributes, then one element per node reached from the node captioned
 * "start". Each node's element is named after its stored element type and holds a ROW per table
 * row, with a LINK per outgoing link ordered by link number. The node reached through a link is
 * nested inside that LINK. Node tags carry element GUIDs, which are used to load each element from
 * the platform store.
 */
using BLL.Engines.Mql5;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using MindFusion.Diagramming;
using UxDto;
using MT5.Model;

namespace BLL.Engines
{
    public class cXmlEngine : EngineBase
    {
        public cXmlEngine(IProgress<BuildProgress> iProgress, int startStep, int endStep)
            : base(iProgress, startStep, endStep)
        {
        }
        #region "Xml Generation"
        public string GetXml(dtoFunction dtoFunc)
        {
            Log(DateTime.Now, _T("Start XML") + ": " + dtoFunc.Name, false, false);
            var diagram = new MindFusion.Diagramming.Diagram();
            // The stored drawing bytes are decoded as ASCII. Without drawing data the diagram
            // stays empty, no start node is found, and FUNCTION gets only its attributes.
            if (dtoFunc.DrawingXml != null && dtoFunc.DrawingXml.Length != 0)
                diagram.LoadFromString( System.Text.Encoding.ASCII.GetString( dtoFunc.DrawingXml));

            var sb = new StringBuilder();
            try
            {
                XmlWriterSettings XMLsettings = new XmlWriterSettings();
                XMLsettings.Indent = true;
                XMLsettings.Encoding = Encoding.GetEncoding("ISO-8859-1");
                XMLsettings.ConformanceLevel = ConformanceLevel.Fragment;
                TableNode seed = null;

                using (XmlWriter writer = XmlWriter.Create(sb, XMLsettings))
                {
                    writer.WriteStartElement(XML_DEFS.E_ROOT);
                    writer.WriteStartElement(XML_DEFS.FUNCTION);

                    // seed is still null here, so FUNCTION gets the function's attributes and the
                    // walk begins by searching for the start node.
                    WriteElement(dtoFunc, seed, writer);
                    XmlMapRecursive(ref diagram, seed, writer);

                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                // Failures are logged and rethrown, so no partial XML is returned.
                throw;
            }
            Log(DateTime.Now, _T("End Xml") + ": " + dtoFunc.Name, false, false);
            return sb.ToString();
        }

        /// <summary>
        /// Emits one element per node, one ROW per table row and one LINK per outgoing link,
        /// recursing into the link's destination. A link back to a node that is being walked gets
        /// an empty LINK, so a loop in the drawing is not walked again.
        /// </summary>
        private void XmlMapRecursive(ref Diagram diagram, TableNode seed, XmlWriter writer)
        {
            dtoElement ele;
            // Only the top-level call passes null. The first table node whose caption, trimmed and
            // lower-cased, is "start" becomes the seed.
            if (seed == null)
            {
                //find seed element
                foreach (DiagramNode node in diagram.Nodes)
                {
                    if (node is TableNode)
                    {
                        var tableNode = node as TableNode;
                        if (tableNode.CaptionPlainText.ToLower().Trim() == "start")
                        {
                            seed = node as TableNode;
                            break;
                        }
                    }
                }
            }
            if (seed == null)
            {
                Log("Can not find start element on " + diagram.Tag, false);
                return;
            }
            ele = null;
            using (var platform = new PlatformDAL<Element>())
            {
                // A uxDtoTagType tag supplies its ElementGuid; any other tag's text is taken as
                // the GUID itself.
                var guid = seed.Tag.ToString();
                if (seed.Tag is uxDtoTagType)
                    guid = (seed.Tag as uxDtoTagType).ElementGuid;
                var dalEle = platform.Table.Where(el => el.ElementGuid == guid).FirstOrDefault();
                if (dalEle != null)
                {
                    ele = new dtoElement(dalEle.ElementGuid);
                    ele.Set(dalEle);
                }
            }
            // An unknown GUID writes nothing for this node, so a LINK leading to it stays empty.
            if (ele == null)
            {
                Log("element not found:" + seed.Caption, false);
                return;
            }
            // The element name is the stored type, such as "logic", so the XML element names
            // follow the stored types.
            writer.WriteStartElement(ele.Type);    //<Logic Name=KQ-1 >
            WriteElement(ele, seed, writer);
            m_path.Add(seed);
            for (int j = 0; j < seed.RowCount; j++)
            {
                writer.WriteStartElement(XML_DEFS.E_ROW);  //<Row name=True>
                // Column 2 of the row holds the row's caption, such as True or False.
                writer.WriteAttributeString(XML_DEFS.ROWNAME, seed[2, j].Text);
                if (ele != null)
                {
                    // LOGICNAME carries the element name only for logic elements and is empty
                    // otherwise.
                    if (ele.Type.ToLower() == "logic")
                        writer.WriteAttributeString(XML_DEFS.LOGICNAME, ele.Name);
                    else
                        writer.WriteAttributeString(XML_DEFS.LOGICNAME, string.Empty);
                }
                var links = seed.Rows[j].OutgoingLinks;
                links = SortLinks(links);
                foreach (DiagramLink link in links)
                {
                    writer.WriteStartElement(XML_DEFS.E_LINK); // write element
                    writer.WriteAttributeString(XML_DEFS.LINKNUMBER, link.Text);
                    // A destination that is not a table node is also skipped, leaving the LINK
                    // with only its number.
                    if (link.Destination != null && link.Destination is TableNode && !m_path.Contains(link.Destination))
                        XmlMapRecursive(ref diagram, (TableNode)link.Destination, writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            m_path.Remove(seed);
            writer.WriteEndElement();

        }

        /// <summary>The nodes from the start node down to the one being walked.</summary>
        private HashSet<DiagramNode> m_path = new HashSet<DiagramNode>();

        /// <summary>
        /// Orders links by their numeric text. Unnumbered links, and links whose text is no number,
        /// count as 1, and a duplicate number is bumped to the next free one. Example: texts "2",
        /// "", "1" give keys 2, 1, 3, so the order is the empty link, the "2" link, then the "1"
        /// link.
        /// </summary>
        private DiagramLinkCollection SortLinks(DiagramLinkCollection links)
        {
            var sorter = new SortedList();
            var rv = new DiagramLinkCollection();

            foreach (DiagramLink link in links)
            {
                int key = 1;
                // TryParse sets key to 0 when it fails, hence the reset to 1. An empty text never
                // reaches TryParse and keeps 1.
                if (!string.IsNullOrEmpty(link.Text) && !int.TryParse(link.Text.Trim(), out key))
                    key = 1;
                while (sorter.ContainsKey(key)) key++;
                sorter.Add(key, link);
            }
            for (int i = 0; i < sorter.Count; i++)
            {
                DiagramLink link = (DiagramLink)sorter.GetByIndex(i);
                rv.Add(link);
            }
            return rv;
        }
        private void WriteElement(dtoElement dtoEle, TableNode node, XmlWriter writer)
        {
            List<NVP> atts = GetAttributes(dtoEle, node);
            foreach (NVP att in atts)
                writer.WriteAttributeString(att.Name, att.Value);
        }
        private List<NVP> GetAttributes(dtoElement dtoEle, TableNode node)
        {
            // Five attributes in fixed order; VALUE is always written empty.
            List<NVP> rv = new List<NVP>();
            rv.Add(new NVP(XML_DEFS.NAME, dtoEle.Name));
            rv.Add(new NVP(XML_DEFS.VERSION, dtoEle.Version));
            rv.Add(new NVP(XML_DEFS.TYPE, dtoEle.Type));
            rv.Add(new NVP(XML_DEFS.GUID, dtoEle.ElementGuid));
            rv.Add(new NVP(XML_DEFS.VALUE, ""));
            return rv;
        }
        #endregion
    }
    /// <summary>
    /// Name and Value call ToString on the stored strings, so a null name or value makes the getter
    /// throw.
    /// </summary>
    public class NVP
    {
        private Pair m_pair = null;
        public NVP(string name, string value)
        {
            m_pair = new Pair(name, value);
        }
        public string Name
        {
            get { return m_pair.First.ToString(); }
        }
        public string Value
        {
            get { return m_pair.Second.ToString(); }
        }

    }
    public class Pair
    {
        public string First;
        public string Second;
        public Pair(string first, string second)
        {
            First = first;
            Second = second;
        }
    }
    public static class XML_DEFS
    {
        public static string E_ROOT = "XML_ROOT";
        public static string E_LINK = "LINK";
        public static string E_ROW = "ROW";
        /// <summary>
        /// ROWNAME and NAME are both "NAME", so rows and elements use the same attribute name.
        /// </summary>
        public static string ROWNAME = "NAME";
        public static string LOGICNAME = "LOGICNAME";
        public static string LINKNUMBER = "LINKNUMBER";
        public static string NAME = "NAME";
        public static string TYPE = "TYPE";
        public static string VERSION = "VERSION";
        public static string FUNCTION = "FUNCTION";
        public static string GUID = "GUID";
        public static string VALUE = "VALUE";
    }
}
