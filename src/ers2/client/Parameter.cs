/*
 * Holds one report parameter read from a server reply: its name, type and default value, fixed at
 * construction and exposed only through getters.
 */
namespace com.fenmevo.ers2.client
{
    public class Parameter
    {
        /// <summary>
        /// A shared zero-length result, returned by ERSClient when no parameters can be read.
        /// </summary>
        public static readonly Parameter[] EMPTY_ARRAY = new Parameter[0];

        private string m_Name;
        private string m_Type;
        private string m_DefaultValue;

        public Parameter(string name, string type, string defaultValue)
        {
            m_Name = name;
            m_Type = type;
            m_DefaultValue = defaultValue;
        }

        public string GetName()
        {
            return m_Name;
        }

        public string GetParamType()
        {
            return m_Type;
        }

        public string GetDefaultValue()
        {
            return m_DefaultValue;
        }
    }
}
