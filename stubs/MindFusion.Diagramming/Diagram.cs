// A small stand-in for the MindFusion.Diagramming library, which is not on the package registry.
// It holds only what BLL's cXmlEngine calls. LoadFromString reads this XML form:
//
//   <Diagram Tag="drawing name">
//     <TableNode Id="n1" Caption="Start" Tag="element-guid">
//       <Row><Cell>text</Cell><Cell>text</Cell><Cell>true</Cell></Row>
//     </TableNode>
//     <Link From="n1" Row="0" To="n2" Text="1"/>
//   </Diagram>
//
// TableNode: Id names the node for links; Caption may hold markup such as "&lt;b&gt;Start&lt;/b&gt;";
// Tag is a string (the element guid). Each Row holds cells, column 0 first.
// Link: From is the source node's Id, Row the 0-based row index on it, To the destination node's
// Id (optional, no To leaves Destination null) and Text optional. Links go to the source row's
// OutgoingLinks in document order. Loading clears the previous nodes; an unknown From or To
// throws FormatException.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace MindFusion.Diagramming
{
    /// <summary>A drawing of table nodes joined by links.</summary>
    public class Diagram
    {
        private List<DiagramNode> m_nodes = new List<DiagramNode>();

        public Diagram()
        {
        }

        /// <summary>The nodes in document order.</summary>
        public List<DiagramNode> Nodes
        {
            get { return m_nodes; }
        }

        public object Tag { get; set; }

        /// <summary>Replaces the content with the diagram in xml (see the form above).</summary>
        public void LoadFromString(string xml)
        {
            m_nodes.Clear();
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            Tag = root.HasAttribute("Tag") ? root.GetAttribute("Tag") : null;
            var byId = new Dictionary<string, TableNode>();
            foreach (XmlElement e in root.SelectNodes("TableNode"))
            {
                var node = new TableNode();
                node.Caption = e.GetAttribute("Caption");
                node.Tag = e.GetAttribute("Tag");
                foreach (XmlElement r in e.SelectNodes("Row"))
                {
                    var row = new TableNode.Row();
                    foreach (XmlElement c in r.SelectNodes("Cell"))
                        row.Cells.Add(new TableNode.Cell { Text = c.InnerText });
                    node.Rows.Add(row);
                }
                byId[e.GetAttribute("Id")] = node;
                m_nodes.Add(node);
            }
            foreach (XmlElement e in root.SelectNodes("Link"))
            {
                var link = new DiagramLink();
                link.Text = e.GetAttribute("Text");
                link.Destination = e.HasAttribute("To") ? Find(byId, e.GetAttribute("To")) : null;
                int row = XmlConvert.ToInt32(e.GetAttribute("Row"));
                Find(byId, e.GetAttribute("From")).Rows[row].OutgoingLinks.Add(link);
            }
        }

        private static TableNode Find(Dictionary<string, TableNode> byId, string id)
        {
            TableNode node;
            if (!byId.TryGetValue(id, out node))
                throw new FormatException("Unknown node id: " + id);
            return node;
        }
    }

    /// <summary>A node of the diagram.</summary>
    public class DiagramNode
    {
        public object Tag { get; set; }
    }

    /// <summary>A node with a caption and rows of cells.</summary>
    public class TableNode : DiagramNode
    {
        private List<Row> m_rows = new List<Row>();

        public string Caption { get; set; }

        /// <summary>The caption with markup tags such as &lt;b&gt; removed.</summary>
        public string CaptionPlainText
        {
            get { return Regex.Replace(Caption ?? "", "<[^>]*>", ""); }
        }

        public int RowCount
        {
            get { return m_rows.Count; }
        }

        public List<Row> Rows
        {
            get { return m_rows; }
        }

        /// <summary>The cell at column and row; a column past the row's cells gives an empty cell.</summary>
        public Cell this[int column, int row]
        {
            get
            {
                List<Cell> cells = m_rows[row].Cells;
                return column < cells.Count ? cells[column] : new Cell { Text = "" };
            }
        }

        /// <summary>One table cell.</summary>
        public class Cell
        {
            public string Text { get; set; }
        }

        /// <summary>One table row: its cells and the links leaving it.</summary>
        public class Row
        {
            private List<Cell> m_cells = new List<Cell>();
            private DiagramLinkCollection m_outgoingLinks = new DiagramLinkCollection();

            public List<Cell> Cells
            {
                get { return m_cells; }
            }

            public DiagramLinkCollection OutgoingLinks
            {
                get { return m_outgoingLinks; }
            }
        }
    }

    /// <summary>A link from a table row to another node.</summary>
    public class DiagramLink
    {
        public string Text { get; set; }
        public DiagramNode Destination { get; set; }
    }

    /// <summary>A list of links.</summary>
    public class DiagramLinkCollection : List<DiagramLink>
    {
    }
}
