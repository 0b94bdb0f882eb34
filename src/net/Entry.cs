/*
 * Holds one typed value, a string, an int or a long, together with the JobInfo type code chosen by
 * the constructor overload. Each typed getter returns the value only when the type code matches.
 */
using System;


namespace com.fenmevo.net
{
    public class Entry
    {
        private int m_Type;
        private object m_Value;

        public Entry(String value)
        {
            m_Type = JobInfo.TYPE_STRING;
            m_Value = value;
        }

        public Entry(int value)
        {
            m_Type = JobInfo.TYPE_INTEGER;
            m_Value = value;
        }

        public Entry(long value)
        {
            m_Type = JobInfo.TYPE_LONG;
            m_Value = value;
        }

        public int GetTypeValue()
        {
            return m_Type;
        }

        /// <summary>
        /// Maps the type code to the JobInfo name for that type, and returns null for any other
        /// code.
        /// </summary>
        public String GetTypeString()
        {
            if (m_Type == JobInfo.TYPE_STRING)
                return JobInfo.STRING;
            else if (m_Type == JobInfo.TYPE_INTEGER)
                return JobInfo.INTEGER;
            else if (m_Type == JobInfo.TYPE_LONG)
                return JobInfo.LONG;
            return null;
        }

        public object GetValue()
        {
            return m_Value;
        }

        /// <summary>
        /// Calls ToString for every type, so an int entry of 42 gives "42". An entry built from a
        /// null string throws here.
        /// </summary>
        public String GetString()
        {
            if (m_Type == JobInfo.TYPE_STRING)
                return m_Value.ToString();
            return m_Value.ToString();
        }

        /// <summary>
        /// Does no conversion between types: an Entry built from 5L returns 0 here. An int entry
        /// holding 0 therefore looks the same as a type mismatch.
        /// </summary>
        public int GetInteger()
        {
            if (m_Type == JobInfo.TYPE_INTEGER)
                return (int)m_Value;
            return 0;
        }

        /// <summary>
        /// In the same way, an int entry gives 0 here instead of being widened to long.
        /// </summary>
        public long GetLong()
        {
            if (m_Type == JobInfo.TYPE_LONG)
                return (long)m_Value;
            return 0;
        }

    }
}
