using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Collections.Generic;

namespace WordTilRenHtmlWinForms {
    internal sealed class ListItem {
        public readonly string NumId; public readonly int Level; public readonly string Tag;
        public ListItem(string numId, int level, string tag) { NumId = numId; Level = level; Tag = tag; }
        /// <summary>
        /// Value equality over all three fields, so two list entries with the same numbering, level
        /// and tag act as one key.
        /// </summary>
        public override bool Equals(object obj) { var p = obj as ListItem; return p != null && NumId == p.NumId && Level == p.Level && Tag == p.Tag; }
        /// <summary>
        /// Joining with "|" lets equal items share a hash, but ids containing "|" can collide, e.g.
        /// ("a|1",2,"x") and ("a",1,"2|x"); Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() { return (NumId + "|" + Level + "|" + Tag).GetHashCode(); }
    }
    internal sealed class NoteSection {
        public readonly string Kind;
        public readonly string Title;
        /// <summary>
        /// Stored by reference, so later changes to the passed dictionary show here.
        /// </summary>
        public readonly Dictionary<string, XElement> Notes;
        public NoteSection(string kind, string title, Dictionary<string, XElement> notes) { Kind = kind; Title = title; Notes = notes; }
    }
}
