/*
 * Builds an in-memory tree from nested file-object XML elements. Each node copies its attributes
 * and path text, then recursively constructs one child per direct file-object child, linking each
 * child back to its parent and to the owning file system. Lookups walk the child array of a single
 * node.
 */
using System;
using System.Xml;

namespace com.fenmevo.ers2.client
{
    /// <summary> A silly class used for creating file browsers...
    /// 
    /// </summary>
    public class BasicFileObject
    {
        /// <summary>
        /// Root constructor. A null element gives a node with an empty name and no parent, and
        /// m_Children stays null. A non-null element is parsed like any folder, with a null parent.
        /// </summary>
        public BasicFileObject(XmlElement rootFO, BasicFileSystem bfs)
        {
            this.m_FileSystem = bfs;
            if (rootFO == null)
                this.m_Name = "";
            else
            {
                // assume the fo is a folder
                SetValues(rootFO);

                // children
                // only the direct child file-objects; nested ones belong to their own folder
                XmlNodeList xfo = rootFO.SelectNodes("file-object");
                m_Children = new BasicFileObject[xfo.Count];
                for (int i = 0; i < xfo.Count; i++)
                m_Children[i] = new BasicFileObject((XmlElement)xfo[i], bfs, this);
            }
        }

        /// <summary>
        /// Every nested node is built here, so the whole subtree is created at construction time
        /// and the recursion is as deep as the XML nesting.
        /// </summary>
        public BasicFileObject(XmlElement fo, BasicFileSystem fs, BasicFileObject parentfo)
        {
            m_Parent = parentfo;
            this.m_FileSystem = fs;
            SetValues(fo);

            // children
            XmlNodeList xfo = fo.SelectNodes("file-object");
            m_Children = new BasicFileObject[xfo.Count];
            for (int i = 0; i < xfo.Count; i++)
            m_Children[i] = new BasicFileObject((XmlElement)xfo[i], fs, this);
        }

        /// <summary>
        /// GetAttribute returns an empty string for a missing attribute, so a node without
        /// is-folder or is-data is neither a folder nor data. The comparison is case-sensitive, so
        /// "True" also gives false.
        /// </summary>
        private void SetValues(XmlElement fo)
        {
            m_Name = fo.GetAttribute("name");
            m_Ext = fo.GetAttribute("ext");

            // folder?
            m_bFolder = "true".Equals(fo.GetAttribute("is-folder"));

            // is-data?
            m_bData = "true".Equals(fo.GetAttribute("is-data"));

            // last mod
            try
            {
                // An absent or non-numeric last-modified, such as "" or "abc", makes ToInt64
                // throw, and -1 is left as the marker for unknown.
                m_LastModified = System.Convert.ToInt64(fo.GetAttribute("last-modified"));
            }
            catch (System.Exception e)
            {
                m_LastModified = - 1;
            }

            // path, the element's own text without that of its children
            m_Path = fo.SelectSingleNode("text()")?.Value;
        }
        
        public string GetName()
        {
            return m_Name;
        }

        public string GetExtension()
        {
            return m_Ext;
        }

        public string GetPath()
        {
            return m_Path;
        }

        public BasicFileSystem GetFileSystem()
        {
            return m_FileSystem;
        }

        public BasicFileObject GetParent()
        {
            return m_Parent;
        }

        /// <summary>
        /// Searches direct children only, by exact and case-sensitive name. It returns the first
        /// match, so later children with a duplicate name can't be reached this way, and it returns
        /// null when nothing matches.
        /// </summary>
        public BasicFileObject GetChild(String name)
        {
            for (int i = 0; i < m_Children.Length; i++)
            {
                if (m_Children[i].GetName().Equals(name))
                    return m_Children[i];
            }
            return null;
        }

        public bool IsFolder()
        {
            return m_bFolder;
        }

        public bool IsData()
        {
            return m_bData;
        }

        public long LastModified()
        {
            return m_LastModified;
        }

        /// <summary>
        /// Returns the internal array itself, so changes a caller makes to it show up in the tree.
        /// </summary>
        public BasicFileObject[] GetChildren()
        {
            return m_Children;
        }

        private BasicFileObject[] m_Children;

        private BasicFileObject m_Parent;
        private BasicFileSystem m_FileSystem;

        private long m_LastModified;
        private bool m_bFolder;
        private bool m_bData;
        private String m_Ext;

        private String m_Name;
        private String m_Path;
    }
}
