/*
 * Holds the outcome of a server job in two stores: public fields for the common values, and a
 * table of named entries written through SetString, SetInteger and SetLong. The two stores are not
 * linked, so filling one leaves the other untouched, and ToString reports only the fields. Numeric
 * fields start at NOVALUE to mark values the server did not supply.
 */
using System;
using System.Text;
using System.Collections;
using log4net;

namespace com.fenmevo.net
{

    public class JobInfo
    {
        /// <summary>
        /// The -1 marker shares the numeric range of real values, so a count of -1 is read as
        /// unknown.
        /// </summary>
        public static readonly int NOVALUE = -1;

        public static readonly int STATUS_UNKNOWN = 0;
        public static readonly int STATUS_OK = 1;
        public static readonly int STATUS_NO_DETAILS = 2;
        public static readonly int STATUS_NO_DATASOURCE = 3;
        public static readonly int STATUS_LOGGED_EXCEPTION = 4;

        public static readonly int TYPE_STRING = 1;
        public static readonly int TYPE_INTEGER = 2;
        public static readonly int TYPE_LONG = 3;


        public static readonly string STRING = "String";
        public static readonly string INTEGER = "Integer";
        public static readonly string LONG = "Long";

        public String name;
        public String mimeType;
        public int recordCount = NOVALUE;
        public int pageCount = NOVALUE;
        public long byteCount = NOVALUE;
        public int statusCode = NOVALUE;

        public long received = NOVALUE;
        public long started = NOVALUE;
        public long ended = NOVALUE;
        public String jobowner;

        private Hashtable m_Entries = new Hashtable();

        /// <summary>
        /// These strings are both the name attributes that JobInfoMessage matches and the keys used
        /// for the entry table.
        /// </summary>
        public class Labels
        {
            public static readonly string JOBINFO = "job-info";
            public static readonly string NAME = "name";
            public static readonly string PAGE_COUNT = "page-count";
            public static readonly string MIME_TYPE = "mime-type";
            public static readonly string BYTE_SIZE = "byte-size";
            public static readonly string JOB_RECEIVED = "job-received";
            public static readonly string JOB_STARTED = "job-started";
            public static readonly string JOB_ENDED = "job-ended";
            public static readonly string STATUS_CODE = "status-code";

            public static readonly string JOB_OWNER = "job-owner";
            public static readonly string RECORD_COUNT = "record-count";

            public static readonly char COMMA = ',';
            public static readonly char EQ = '=';
        }

        /// <summary>
        /// A fresh instance named sales with status 4 prints Job Information :
        /// name=sales,mime-type=,page-count=-1,byte-size=-1,job-received=-1,job-started=-1,job-ended=-1,job-owner=,status-code=4
        /// and record count is not included.
        /// </summary>
        public override String ToString()
        {

            StringBuilder sb = new StringBuilder();
            sb.Append("Job Information : ");

            WrapEC(Labels.NAME, name, sb);
            WrapEC(Labels.MIME_TYPE, mimeType, sb);
            WrapEC(Labels.PAGE_COUNT, pageCount.ToString(), sb);
            WrapEC(Labels.BYTE_SIZE, byteCount.ToString(), sb);
            WrapEC(Labels.JOB_RECEIVED, received.ToString(), sb);
            WrapEC(Labels.JOB_STARTED, started.ToString(), sb);
            WrapEC(Labels.JOB_ENDED, ended.ToString(), sb);
            WrapEC(Labels.JOB_OWNER, jobowner, sb);

            sb.Append(Labels.STATUS_CODE).Append(Labels.EQ).Append(statusCode);
            return sb.ToString();
        }

        private void WrapEC(String   name, String   val, StringBuilder  sb)
        {
            sb.Append(name).Append(Labels.EQ).Append(val != null ? val : "").Append(Labels.COMMA);
        }

        public void SetString(String name, String value)
        {
            SetEntry(name, new Entry(value));
        }

        public void SetInteger(String name, int value)
        {
            SetEntry(name, new Entry(value));
        }

        public void SetLong(String name, long value)
        {
            SetEntry(name, new Entry(value));
        }

        public String GetString(String name)
        {
            Entry e = GetEntry(name);
            if (e != null) return e.GetString();
            else return null;

        }

        /// <summary>
        /// A missing entry gives 0, not NOVALUE, so absence and a real zero look the same here.
        /// </summary>
        public int GetInteger(String name)
        {
            Entry e = GetEntry(name);
            if (e != null) return e.GetInteger();
            else return 0;
        }

        public long GetLong(String name)
        {
            Entry e = GetEntry(name);
            if (e != null) return e.GetLong();
            else return 0;
        }

        public void SetEntry(String name, Entry e)
        {
            // Hashtable.Add throws ArgumentException when the name is already present, so each
            // label can be set only once per instance.
            m_Entries.Add(name, e);
        }

        public Entry GetEntry(String name)
        {
            return (Entry)m_Entries[name];
        }

        public String[] GetPropertyNames()
        {
            // Names come back in the table's enumeration order, which is unspecified.
            String[] names= new String[m_Entries.Keys.Count];
            int k=0;
            foreach(String s in m_Entries.Keys)
            {
                names[k]=s;
                k++;
            }
            return names;
        }

    }

}
