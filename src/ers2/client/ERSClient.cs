/*
 * Sends text commands to a report server over one shared connection and turns the replies into
 * string arrays, parameter lists, file system objects or job information. Each request method
 * builds a command string and hands it, with a fresh BasicClientListener, to ConnectAndSend. It
 * then reads the outcome from that listener and calls Close from a finally block. The inner
 * ConnectionObject owns the ElixirClient. It uses the connection mode and the m_Changed flag,
 * which every setter raises, to decide whether Open keeps the current client or replaces it.
 * Failures inside the request try blocks are logged and turned into empty arrays, null, or a
 * JobInfo marked STATUS_LOGGED_EXCEPTION.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Diagnostics;
using com.fenmevo.net;
using log4net;

namespace com.fenmevo.ers2.client
{
  
  public class ERSClient
	{


       
       public ERSClient()
        {
            // Sets up a console appender once, unless the application configured log4net itself.
            if (!m_LogConfigured) SetupLog4NetDefaultAppender();
            // ConnectionObject only stores this client and the logger, so no connection exists
            // until the first request calls Open.
            m_ConnectionObject= new ConnectionObject(this, m_Log);
        }
        
        public ERSClient(string host, int port, string user, string password)
        {
 
            // Timeout and connection mode keep their defaults: no timeout, and a new connection
            // for every request.
            m_Server= host;
            m_Port=port;
            m_UserName=user;
            m_Password=password;
            
            if (!m_LogConfigured) SetupLog4NetDefaultAppender();
            m_ConnectionObject= new ConnectionObject(this, m_Log);
        }  
        
        
         public Parameter [] GetParameters(string fileName)
         {         	 
            // For the file name sales.rpt the command is query parameters in "sales.rpt"; and the
            // reply is parsed by the private overload below.
            BasicClientListener l = new BasicClientListener(m_Log, null);            
            try
            {
		    		StringBuilder sb= new StringBuilder();
		    		// The file name is placed inside double quotes; a name containing a quote is
		    		// refused.
		    		sb.Append("query parameters in ").Append('"').Append(Quotable(fileName)).Append('"').Append(";");
		    		ConnectAndSend(sb.ToString(), l);						
                    XmlDocument doc = l.GetReply();
                    // A missing reply gives Parameter.EMPTY_ARRAY, as does any exception,
                    // including the ArgumentException that Quotable raises for a quoted name.
                    if (doc== null) return Parameter.EMPTY_ARRAY;                    
			        return GetParameters(doc);
            }
            catch(Exception e)
            {
            	m_Log.Error("Get Parameter Exception: " + e.Message,e);
            }
            finally
            {
                Close("getParameters.");
            }            
            return Parameter.EMPTY_ARRAY;	            
         }


        /// <summary>
        /// Each parameter element found anywhere below the root becomes one Parameter, built from
        /// the text of the first key, type and value elements found beneath it.
        /// </summary>
        private Parameter [] GetParameters(XmlDocument doc)
        {       
                    XmlElement docelement= doc.DocumentElement;
                        XmlNodeList mdl= docelement.GetElementsByTagName("parameter");
                        Parameter [] pArray= new Parameter[mdl.Count];
                        int i=0;
                        foreach (XmlElement el in mdl)
                            {
                                    XmlNodeList kl = el.GetElementsByTagName("key");
                                    XmlNodeList tl = el.GetElementsByTagName("type");                                    
                                    XmlNodeList vl = el.GetElementsByTagName("value");
                                try
                                    {
                                    // The index i is advanced before the constructor arguments are
                                    // read. An element that lacks one of the three children is
                                    // therefore logged and leaves its slot null, and later entries
                                    // stay at their own positions.
                                    pArray[i++]= new Parameter(kl[0].InnerText, tl[0].InnerText, vl[0].InnerText);
                                    }
                                    catch(Exception e)
                                    {
                                     	m_Log.Error("Create parameter error",e);
                                    }
                                
                            }
                        return pArray;
        }

       public BasicFileSystem GetFileSystem(string filesystem)
         {
                  BasicClientListener listener = new BasicClientListener(m_Log, null);
				  try
			      {
						      StringBuilder sb= new StringBuilder();
						      // For the file system main the command is query filesystem "main";
						      // and the whole reply document is passed to BasicFileSystem.
						      sb.Append("query filesystem ").Append('"').Append(Quotable(filesystem)).Append('"').Append(";");
						      
						      ConnectAndSend(sb.ToString(), listener);	
						      XmlDocument doc = listener.GetReply();
						 	         // A missing reply is raised as an exception so that it is
						 	         // logged like any other failure; every failure path ends in a
						 	         // null result.
						 	         if (doc== null) throw new Exception("no reply returned, null value");
						               return new BasicFileSystem(doc);
				}
				catch(Exception e)
				{
						   m_Log.Error("getFileSystems Exception: " + e.Message,e);
				}
				finally{
					 Close("getFileSystem");
				}
				return null;		 
        	
		}

        public String[] GetFileSystems()
        {
                        BasicClientListener  listener = new BasicClientListener(m_Log, null);
				        try
			            {
								      // The reply is expected to have a root whose children are
								      // elements, each with a name attribute; names come back in
								      // document order.
								      ConnectAndSend("query filesystems;", listener);
								      XmlDocument doc = listener.GetReply();
								      // A null reply fails here with a NullReferenceException,
								      // which the catch turns into an empty array.
								      XmlElement docelement= doc.DocumentElement;
								      int count=docelement.ChildNodes.Count;
								      int j=0;
								      String[] filesystemlist= new String[count];
								      // The foreach casts every child of the root to XmlElement,
								      // so a comment or any other non-element child also ends in
								      // the catch and an empty result.
								      foreach (XmlElement el in docelement.ChildNodes)
								      {
									            // GetAttribute returns an empty string, not null,
									            // when the attribute is missing, so such an entry
									            // appears as "".
									            String filesystemname= el.GetAttribute("name");								            
									           filesystemlist[j]= filesystemname;
									            j++;
								      }
								      return filesystemlist;
						}
						catch(Exception e)
						{
						   m_Log.Error("getFileSystems Exception: ",e);
						}
						finally{
							 Close("getFileSystems");
						}
						return new String[0];
        }

        /// <summary>
        /// Returns an empty array on failure; like the other queries it closes the connection
        /// unless the mode reuses it.
        /// </summary>
        public String[] GetFiles(String fs) {
             BasicClientListener listener = new BasicClientListener(m_Log, null);
                    try
                    {
                    	StringBuilder sb= new StringBuilder();
                    	// For fs main the command is query files in "main"; and a double quote in
                    	// fs makes Quotable throw inside the try, which yields the empty array.
                    	sb.Append("query files in \"");
                    	sb.Append(Quotable(fs)).Append("\";");
                    	 ConnectAndSend(sb.ToString(), listener);	
                    	 XmlDocument doc = listener.GetReply();
                    	 XmlElement docelement= doc.DocumentElement;
                    	 int count=docelement.ChildNodes.Count;
                    	 int j=0;
                    	 String[] filelist= new String[count];
                         foreach (XmlElement el in docelement.ChildNodes)
                         {
                            String filename= el.GetAttribute("name");								            
                           filelist[j]= filename;
                            j++;
                         }
						return filelist;                    	 
                    }
                    catch(Exception e)
                    {
                    	m_Log.Error("Unable to get reports from "  + fs,e);
                    } 
                    finally
                    {
                    	Close("getFiles");
                    }
                    
                    return new String[0];
                    
        }
        
        /// <summary>
        /// Same shape as GetFiles with a different command.
        /// </summary>
        public String[] GetReports(String fs) {
             BasicClientListener listener = new BasicClientListener(m_Log, null);
                    try
                    {
                    	StringBuilder sb= new StringBuilder();
                    	// For fs main the command is query reports in "main"; and the reply is
                    	// read exactly as in GetFiles.
                    	sb.Append("query reports in \"");
                    	sb.Append(Quotable(fs)).Append("\";");
                    	 ConnectAndSend(sb.ToString(), listener);	
                    	 XmlDocument doc = listener.GetReply();
                    	 XmlElement docelement= doc.DocumentElement;
                    	 int count=docelement.ChildNodes.Count;
                    	 int j=0;
                    	 String[] reportlist= new String[count];
                         foreach (XmlElement el in docelement.ChildNodes)
                         {
                            String reportname= el.GetAttribute("name");								            
                           reportlist[j]= reportname;
                            j++;
                         }
						return reportlist;                    	 
                    }
                    catch(Exception e)
                    {
                    	m_Log.Error("Unable to get reports from "  + fs,e);
                    } 
                    finally
                    {
                    	Close("getReports");
                    }
                    
                    return new String[0];
                    
        }

        public JobInfo GenerateData(string dataName, Stream os, System.Collections.Hashtable properties)
        {
            String propertylist= null;
			// The property text is built before the try, so a double quote in a key or value
			// throws ArgumentException straight to the caller, and no connection is opened.
			if(properties!=null && properties.Count > 0)
			    	propertylist= GetStringProperties(properties);
            BasicClientListener l = new BasicClientListener(m_Log, os);
            try
                {
                StringBuilder sb= new StringBuilder();
                // With the defaults and one property region=north, the command reads user
                // "Anonymous:anonymous";generate "orders"["region"="north"] and has no trailing
                // semicolon.
                UserInfo(sb);
                FormGenerateMessage(sb, dataName, propertylist);
				ConnectAndSend(sb.ToString(), l);				
				m_Log.Debug("Received and processing byte data on client." );
                // Generated bytes reach os through the listener, and the JobInfo returned is
                // whatever that listener built from the reply.
                return l.GetJobInfo();
                }
                catch(Exception e) {
                    m_Log.Error("Generate Data Exception: ",e);                    
                    // Both the public fields and the labelled entries are set, because ToString
                    // reads only the fields while GetString and GetInteger read only the entries.
                    JobInfo jobInfo = l.GetJobInfo() ?? new JobInfo();
                    jobInfo.SetString(JobInfo.Labels.NAME, dataName);
                    jobInfo.name= dataName;
                    jobInfo.statusCode= JobInfo.STATUS_LOGGED_EXCEPTION;
                    jobInfo.SetInteger(JobInfo.Labels.STATUS_CODE,jobInfo.statusCode);
                    jobInfo.byteCount= JobInfo.NOVALUE;
                    jobInfo.SetLong(JobInfo.Labels.BYTE_SIZE,jobInfo.byteCount);
                    jobInfo.pageCount=JobInfo.NOVALUE;
                    jobInfo.SetInteger(JobInfo.Labels.PAGE_COUNT,jobInfo.pageCount);
                    return jobInfo;
                }
                finally
                {
                Close(", GenerateData:" + dataName);
                }
        }
        
        /// <summary>
        /// Appends generate and the quoted name, then the property list in square brackets only
        /// when it is non-empty.
        /// </summary>
        private void FormGenerateMessage(StringBuilder sb, string name, string propertylist)
		{
			sb.Append("generate \"").Append(Quotable(name)).Append("\"");
			if ( propertylist!=null && propertylist.Length > 0)
				sb.Append("["). Append(propertylist).Append("]");
		}               
        

        public JobInfo TriggerJob(String name, System.Collections.Hashtable jobProperties)
        {
            // No output stream is given, so only the job information comes back to the caller.
            BasicClientListener l = new BasicClientListener(m_Log, null);
            try
            {
                StringBuilder sb= new StringBuilder();
                UserInfo(sb);
                // With default credentials and no properties, the command reads user
                // "Anonymous:anonymous";trigger "nightly".
                sb.Append("trigger \"").Append(Quotable(name)).Append('"');
                String props= null;
                if (jobProperties!= null && jobProperties.Count > 0) props= GetStringProperties(jobProperties);
                if ( props!= null && props.Length > 0) sb.Append('[').Append(props).Append(']');                
                ConnectAndSend(sb.ToString(), l);						
                return l.GetJobInfo();
            }
            catch(Exception e) {
                    m_Log.Error("Exception: " +e.Message, e);
                    // Unlike the render fallback, only the name and status entries are set here,
                    // and the public fields are left as the listener or the new JobInfo had them.
                    JobInfo njobInfo= l.GetJobInfo() ?? new JobInfo();
                    njobInfo.SetString(JobInfo.Labels.NAME,name);
                    njobInfo.SetInteger(JobInfo.Labels.STATUS_CODE,JobInfo.STATUS_LOGGED_EXCEPTION);
                    return njobInfo;
            }
            finally
            {
                Close("Trigger Job:" + name );
            }
        }
        
        
        public JobInfo RenderReport(String report,String mimeType,  Stream os, System.Collections.Hashtable properties, String target)
        {
                // A null target passed on from here is replaced by PREFERRED_TARGET in the private
                // overload.
                return RenderReport(report, mimeType, os, properties,  target, null);
        }

        public JobInfo RenderReport(String report,String mimeType, Stream os, System.Collections.Hashtable properties, String target, System.Collections.Hashtable targetProperties)
        {
            String propertylist= null;
            String tgtProperty= null;
            
            if(properties!=null && properties.Count > 0)
              propertylist= GetStringProperties(properties);            
              
            if ( targetProperties!=null && targetProperties.Count > 0)
            {
                // This uses the same "key"="value" format as GetStringProperties, with a comma
                // after every pair but the last, so three pairs give two commas.
                System.Collections.IDictionaryEnumerator ie = targetProperties.GetEnumerator();
                int k =0;
                StringBuilder sb = new StringBuilder();
                while(ie.MoveNext())
                {
                    sb.Append("\"").Append(Quotable(ie.Key)).Append("\"=").Append("\"").Append(Quotable(ie.Value)).Append("\"");
                    if(k< targetProperties.Count -1) sb.Append(',');
                    k++;
                }                
                tgtProperty= sb.ToString();
            }            
            // The private overload takes the stream before the mime type, the reverse of the
            // public order.
            return RenderReport(report, os,  mimeType, propertylist, target, tgtProperty);

        }
       
        /// <summary>
        /// Hashtable enumeration order is unspecified, so the order of pairs in the command can
        /// vary between runs. Keys and values containing a quote are refused.
        /// </summary>
        private String GetStringProperties(System.Collections.Hashtable properties)
        {
        	// For a table holding a=1 and b=2 the result is "a"="1","b"="2", in whatever order the
        	// enumerator yields. Callers skip empty tables, so they never see the empty string
        	// this would return.
        	System.Collections.IDictionaryEnumerator ie = properties.GetEnumerator();
		    int k =0;
		    StringBuilder sb = new StringBuilder();
		    while(ie.MoveNext())
		    {
		        sb.Append("\"").Append(Quotable(ie.Key)).Append("\"=").Append("\"").Append(Quotable(ie.Value)).Append("\"");
		        if(k< properties.Count -1) sb.Append(',');
		        k++;
		    }		    
			return sb.ToString();
        }

        
        private JobInfo RenderReport(string reportName, Stream os, string mimeType, System.String propertylist, string target, System.String targetProperties)
        {
            
           if (target == null)
            {
                    // With the default target the send statement ends with to "me".
                    target = PREFERRED_TARGET;
                    m_Log.Debug("use preferred target:" + target);
            }

            // The listener receives the rendered output into os while the reply is processed.
            BasicClientListener l = new BasicClientListener(m_Log, os);
            try
            {
                StringBuilder sb= new StringBuilder();
                UserInfo(sb);
                FormSendMessage(sb, reportName, propertylist, mimeType, target, targetProperties);
				ConnectAndSend(sb.ToString(), l);				
				m_Log.Debug("Received and processing byte data on client." );
                return l.GetJobInfo();
            }
            catch (Exception e) {
                    m_Log.Error("Render Report Exception: ",e);                    
                    // The fallback marks byte and page counts as NOVALUE in both the fields and
                    // the entries, so callers can tell that no output size is known.
                    JobInfo jobInfo = l.GetJobInfo() ?? new JobInfo();
                    jobInfo.SetString(JobInfo.Labels.NAME, reportName);
                    jobInfo.name= reportName;
                    jobInfo.statusCode= JobInfo.STATUS_LOGGED_EXCEPTION;
                    jobInfo.SetInteger(JobInfo.Labels.STATUS_CODE,jobInfo.statusCode);
                    jobInfo.byteCount= JobInfo.NOVALUE;
                    jobInfo.SetLong(JobInfo.Labels.BYTE_SIZE,jobInfo.byteCount);
                    jobInfo.pageCount=JobInfo.NOVALUE;
                    jobInfo.SetInteger(JobInfo.Labels.PAGE_COUNT,jobInfo.pageCount);
                    return jobInfo;
            }
            finally
            {
            Close(", renderReport:" + reportName);
            }
        }

         /// <summary>
         /// Open may keep or replace the current client before sending. If either step throws,
         /// ConnectionObject has already dropped its client and the exception reaches the caller's
         /// catch.
         /// </summary>
         private void ConnectAndSend(String message, BasicClientListener bcl)
		 {			
		 	 // The lock covers open and send as one step, while Close takes the lock separately
		 	 // afterwards.
		 	 lock(this)
			 {
			    m_ConnectionObject.Open();
				m_ConnectionObject.Send(message,bcl);
			 }
		 }
		  


         private void Close(string serverinfo)
		 {		 	
		 lock(this)
		{
		 // In reuse mode this keeps the connection for the next request; in any other mode it
		 // drops it.
		 m_ConnectionObject.Close();
		}
		 }

        private void FormSendMessage(StringBuilder sb, string reportName, System.String propertylist, string mimeType, string target, System.String targetProperties)
        {

				// For report sales, mime type application/pdf, target me and one target pair
				// copies=2 the result is send "sales" to
				// "me"["mime-type"="application/pdf","copies"="2"];
				sb.Append("send \"").Append(Quotable(reportName)).Append("\"");
				if (propertylist!=null && propertylist.Length > 0)
					sb.Append("[").Append(propertylist).Append("]");

					sb.Append(" to ").Append("\"").Append(Quotable(target)).Append("\""); 
				  
                // A null mime type gives "mime-type"="", because Quotable passes null through and
                // string concatenation treats it as empty.
                String tproperties="\"mime-type\"=\""+ Quotable(mimeType) +"\"";            
		    	// The mime-type pair always comes first. Any non-empty target list passes the
		    	// length check, since the shortest pair, ""="", is five characters.
		    	if (targetProperties!=null && targetProperties.Length > 2)
		    	{
		    	   tproperties= tproperties +"," + targetProperties;		    	   
		    	}
				sb.Append("[").Append(tproperties).Append("];");            
		    }

        private void UserInfo(StringBuilder sb)
		 {
		 	// With a null user name nothing is appended, so requests carry no user statement and
		 	// the authentication step sends empty text.
		 	if(m_UserName==null) return;
			sb.Append("user ");
            // The credentials are sent as one quoted user:password field; a null password leaves
            // nothing after the colon.
            sb.Append("\"").Append(Quotable(m_UserName)).Append(':').Append(Quotable(m_Password)).Append("\";");
         }

        /// <summary>
        /// The command text has no escape for a double quote, so a value containing one would end
        /// its quoted field early; such a value is refused instead.
        /// </summary>
        private static String Quotable(Object value)
        {
            String text = value?.ToString();
            // A null value passes through as null, which StringBuilder.Append writes as nothing,
            // so a quoted field becomes "".
            if (text != null && text.IndexOf('"') >= 0)
                throw new ArgumentException("A double quote is not allowed in a quoted value.");
            return text;
        }

        public void Close()
        {
          // This ignores the connection mode, so it is the way to release a connection kept open
          // in reuse mode.
          lock(this)
		 {
		  m_ConnectionObject.ForcedClose();
		 }
        }

        public void SetHost(String host)
        {
            // Every setter raises m_Changed, so the next Open discards any current client and
            // reconnects with the new values.
            m_Changed = true;
            m_Server = host;
        }
        
         
        public String GetHost()
        {
            return m_Server;
        }
                    
        public  void SetPort(int port)
        {
            m_Changed = true;
            m_Port = port;
        }
                       
        public int GetPort()
        {
            return m_Port;
        }
        
        public String GetUserName()
        {
            return m_UserName;
        }
                                        
        public  void SetUserName(String userName)
        {
            m_Changed = true;
            m_UserName = userName;
        }
                       
        public String GetPassword()
        {
            return m_Password;
        }
                                               
        public  void SetPassword(String password)
        {
            m_Changed = true;
            m_Password = password;
        }

                                                    
        public void SetTimeout(int timeout)
        {
            m_Changed = true;
            // A negative value means the timeout-less ElixirClient constructor is used; any other
            // value is passed to the three-argument one.
            m_Timeout = timeout;
        }

        
	    public int GetTimeout()
		{
			return m_Timeout;
		}
        	    
        public  void SetConnectionMode(int mode)
        {
            m_Changed = true;
            // Open forces a new client only for MODE_NEW_CONNECTION, and Close(string) keeps the
            // client only for MODE_REUSE_CONNECTION. Any other value is therefore kept on open but
            // dropped after each request.
            m_ConnectionMode = mode;

        }
        
        
	    public int GetConnectionMode()
		{
			return m_ConnectionMode;
		}  
		
	    public bool IsConnected()
        {
          if (m_ConnectionObject == null)return false;
          return m_ConnectionObject.IsConnected();    
        }
                
        
        private static void SetupLog4NetDefaultAppender()
        {
            // The repository of this assembly gets log4net's BasicConfigurator only when nothing
            // has configured it yet. The static flag then spares later instances the check.
            log4net.Repository.ILoggerRepository repository = LogManager.GetRepository(typeof(ERSClient).Assembly);
            if (!repository.Configured) log4net.Config.BasicConfigurator.Configure(repository);
            m_LogConfigured = true;
        }
                
		#region INSTANCE VARIABLES
        
        private static bool m_LogConfigured = false;
        
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(ERSClient));
        
        private ConnectionObject m_ConnectionObject;

        /// <summary>
        /// Cleared only once a new ElixirClient has been created; while it is true, Open discards
        /// the current client first.
        /// </summary>
        private bool m_Changed = false; 
        
        private int m_ConnectionMode = MODE_NEW_CONNECTION;
        
        /// <summary>
        /// The default of -1 selects the connection without a timeout.
        /// </summary>
        private int m_Timeout = PREFERRED_TIMEOUT;
        
        private int m_Port = PREFERRED_PORT;

        private string m_Server = "localhost";
        
        private string m_UserName = "Anonymous";
        
        private string m_Password = "anonymous";
        #endregion INSTANCE VARIABLES

        #region CLASS PROPERTIES
        
        public static readonly string    PREFERRED_TARGET = "me";
        
        public static readonly int       PREFERRED_TIMEOUT = -1;
        
        public static readonly int       PREFERRED_PORT = 7001;
        
        /// <summary>
        /// In this mode each request opens, authenticates and drops its own connection.
        /// </summary>
        public static readonly short     MODE_NEW_CONNECTION = 1;
        
        /// <summary>
        /// In this mode one authenticated client serves many requests until a setter raises
        /// m_Changed, a send fails, or Close() is called.
        /// </summary>
        public static readonly short     MODE_REUSE_CONNECTION = 2;

        #endregion CLASS PROPERTIES

        #region INNER CLASSES



            
        /// <summary>
        /// Holds the one ElixirClient for its ERSClient and reads the outer client's private
        /// settings directly. The outer client calls its Open, Send and Close only under
        /// lock(this).
        /// </summary>
        private class ConnectionObject
        {

            private ILog                    m_Log;
            private ElixirClient   	        m_ElixirClient;
            private ERSClient m_ERSClient;

            public ConnectionObject(ERSClient ersc, ILog log)
            {
                m_ERSClient = ersc;
                m_Log = log;

            }

            /// <summary>
            /// Drops the client when settings changed or in new-connection mode, then creates and
            /// authenticates one only if none is left. In reuse mode with unchanged settings, a
            /// live client is kept without authenticating again.
            /// </summary>
            public void Open()
            {
                if(m_ERSClient.m_Changed || m_ERSClient.m_ConnectionMode == MODE_NEW_CONNECTION)
                        ForcedClose();
                

                String serverinfo = m_ERSClient.m_Server + ":" + m_ERSClient.m_Port;
                
                if(m_ElixirClient == null) {
                    try {
                        // Negative timeouts, including the default of -1, use the two-argument
                        // constructor.
                        if(m_ERSClient.m_Timeout < 0)
                    	{
                            m_Log.Debug("ElixirClient open connection to " + serverinfo);                                                        
                            m_ElixirClient = new ElixirClient(m_ERSClient.m_Server, m_ERSClient.m_Port);
	                        m_ERSClient.m_Changed = false;
	                        m_Log.Debug("new connection to server." + serverinfo);
                    	}
                    	else
                    	{
		                    m_Log.Debug("ElixirClient open connection to " + serverinfo + " with timeout:" +m_ERSClient.m_Timeout);                            
                            m_ElixirClient = new ElixirClient(m_ERSClient.m_Server, m_ERSClient.m_Port, m_ERSClient.m_Timeout);
	                        m_ERSClient.m_Changed = false;
	                        m_Log.Debug("New connection to server.");		
		                }		                    
                         m_Log.Debug("Authenticating connection: " + m_ERSClient.m_UserName);
                        AuthenticateConnection();
                         m_Log.Debug("Authentication accepted: " + m_ERSClient.m_UserName);
                    }
                    catch(Exception e)
                    {
	                    m_Log.Debug("Net  connection Exception", e);
	                    // ForcedClose leaves m_ElixirClient null, so the next Open starts again
	                    // from scratch, and the exception goes on to ConnectAndSend.
	                    ForcedClose();
	                    throw e;
                    }
                }
            }

            private void AuthenticateConnection() 
            {
				StringBuilder sb= new StringBuilder();
				// The same user statement that requests carry is sent alone, and any error the
				// listener records counts as a failed login.
				m_ERSClient.UserInfo(sb);
                BasicClientListener l = new BasicClientListener(m_Log, null);
			    m_ElixirClient.Send(sb.ToString(), l);
                if(l.HasError())
                {
                                string msg=l.GetErrorMessage();
					            m_Log.Error("Authentication error: " + msg);
					            throw new Exception("Authentication error, check user name or password: " + msg);
                }
            }        

            public void Send(String request, Listener listener)
            {
                // Without a client the request is only logged and returns without sending, so the
                // listener is never given a reply.
                if(m_ElixirClient == null)
                {
                    m_Log.Error("Connection not opened, unable to send message.");
                    return;
                }
                
                try
                {
                    m_ElixirClient.Send(request, listener);
                }
                catch(Exception e)
                {
                     // A send failure drops the client, so a reused connection is not reused after
                     // an error.
                     ForcedClose();
                     throw e;
                }
                    
            }


           
            public void Close() {

                m_Log.Debug("Closed connection to server.");
                // In reuse mode the client stays for the next Open, and only the log line is
                // written.
                if(m_ERSClient.m_ConnectionMode == MODE_REUSE_CONNECTION)
                {
                    return;
                }
                ForcedClose();
            }

            public void ForcedClose() {
                                        
                        m_Log.Debug("Forced closed connection to server.");
                        // Returns at once when there is no client. A close error is logged rather
                        // than thrown, and the finally clears the client either way.
                        if(m_ElixirClient == null) return;
                                
                        try {
                            m_ElixirClient.Close();
                            m_Log.Debug("Forced closed connection to server.");
                        }
                        catch(Exception e) {
                            m_Log.Error("Forced closed connection to server error: "  , e);
                        }
                        finally {
                            m_ElixirClient = null;
                        }

            }


            public bool IsConnected() {
                    // This reports false whenever the client has been dropped, whatever state the
                    // network connection is in.
                    if(m_ElixirClient == null) return false;
                    return m_ElixirClient.IsConnected();
            }                        

        }
        #endregion INNER CLASSES
    }
}
