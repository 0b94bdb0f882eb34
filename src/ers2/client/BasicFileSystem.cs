/*
 * Reads a file-system XML document into its name, display name and read-only flag. It then hands
 * the first file-object element to BasicFileObject, which builds the whole tree and keeps a
 * reference back to this instance.
 */
using System;
using System.Xml;

namespace com.fenmevo.ers2.client
{

    /// <summary> Provides the functionality of an Ers2 file system
    /// created from a fs-xml document.
    /// </summary>
    public class BasicFileSystem
    {
        public BasicFileSystem(XmlDocument filesystem)
        {
            BuildFileSystem(filesystem);
        }

        private void BuildFileSystem(XmlDocument filesystem)
        {
            XmlElement root = filesystem.DocumentElement;

            m_FileSystemName = root.GetAttribute("system-name");
            m_DisplayName = root.GetAttribute("display-name");
            // A missing attribute comes back as an empty string, so only the exact lower-case
            // "true" makes the system read-only.
            String ro = root.GetAttribute("read-only");
            if (ro.Equals("true"))
                m_bReadOnly = true;
            else
                m_bReadOnly = false;

            // GetElementsByTagName searches all descendants in document order, so Item(0) is the
            // first file-object anywhere under the root. When there is none, Item(0) is null and
            // the root node gets an empty name.
            XmlNodeList ndlst = root.GetElementsByTagName("file-object");

            // recursively build the structure
            m_Root = new BasicFileObject((XmlElement) ndlst.Item(0), this);
        }

        public string GetDisplayName()
        {
            return m_DisplayName;
        }

        public BasicFileObject GetRoot()
        {
            return m_Root;
        }

        public bool IsReadOnly()
        {
            return m_bReadOnly;
        }

        private BasicFileObject m_Root;
        private bool m_bReadOnly;
        private string m_FileSystemName;
        private string m_DisplayName;
        private string m_FileSystemType;
    }
}
