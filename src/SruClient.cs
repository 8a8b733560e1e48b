/*
 * Sends SRU searchRetrieve requests over HTTP and turns the XML reply into lists of raw records,
 * titles and main-entry names. sruQuery builds one request from baseURL, Version, the query,
 * schema, paging values and addedHTMLParams, clears the earlier results, stores the reply in
 * rawXML, and puts each recordData element's inner XML into RecordSet. It then picks a schema for
 * each record from namespace text inside it and fills the title and MainEntry lists. sruQuery_Ex
 * instead appends pages to rawXML and RecordSet and calls itself with a later start until the hit
 * count or the requested total is reached. Request errors are caught and reported through
 * ErrorMessage and the status properties with a false return.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;


namespace Sru
{

    public class SruClient
    {
        #region Declarations

        public enum SCHEMA {
            MarcXml=0,
            DublinCore=1,
            MODS=2
        }
        
        /// <summary>
        /// Sent as the UserAgent header on every request built by both query methods, including the
        /// TLS 1.2 retry.
        /// </summary>
        private const string cUserAgent = "MarcEdit 7.0 SRU Client";
        private string pProxy;
        private string pResultSet = "";
        private string pErrorMessage = "";
        private string pbaseurl = "";
        /// <summary>
        /// sruQuery replaces this with the whole body of the latest reply, while sruQuery_Ex
        /// appends each page's body to whatever is already here.
        /// </summary>
        private string prawXML = "";
        /// <summary>
        /// Sent as the version parameter by sruQuery only; sruQuery_Ex always writes version=1.1
        /// into its URL.
        /// </summary>
        private string pVersion = "1.1";
        /// <summary>
        /// Holds the numberOfRecords text as a string; sruQuery resets it to "0" before each
        /// request, so a failed call reports zero hits.
        /// </summary>
        private string pRetrievedRecords = "0";
        /// <summary>
        /// Appended as is after maximumRecords, so a value such as "&amp;recordPacking=xml" adds
        /// one more URL parameter; without a leading "&amp;" it would run into the maximumRecords
        /// number.
        /// </summary>
        private string paddedHTMLParams = "";
        /// <summary>
        /// The caller's schema, lowercased; used as the fallback schema for any record whose text
        /// holds none of the known namespace strings.
        /// </summary>
        private string pUser_Defined_Record_Schema = "";
        private string pLastQuery = "";
        /// <summary>
        /// Receives the HttpStatusCode of the last response, or of the error response carried by a
        /// WebException, boxed as an object.
        /// </summary>
        private object pStatusCode;
        private object pStatusDescription;
        
        /// <summary>
        /// A MARC tag and a subfield code, for example field "245" with subfield "a".
        /// </summary>
        internal struct FieldObject
        {
            internal string field;
            internal string subfield;
        }

        /// <summary>
        /// Tag and subfield pairs for title, names and subjects, filled by the IsMarc21 setter.
        /// </summary>
        internal struct MARCObject
        {
            internal FieldObject title;
            internal FieldObject personal_name;
            internal FieldObject corporate_name;
            internal FieldObject subject;
            internal FieldObject location_subject;
        }

        internal MARCObject _MARCObject;

        /// <summary>
        /// Defaults to true, but the field initializer does not run the setter, so the _MARCObject
        /// strings stay null until IsMarc21 is assigned.
        /// </summary>
        private bool pIsMarc21 = true;
        /// <summary>
        /// These three lists are shared by both query methods; sruQuery clears all three at its
        /// start, while sruQuery_Ex only adds to RecordSet.
        /// </summary>
        private ArrayList ptitle = new ArrayList();
        private ArrayList pRecordSet = new ArrayList();
        private ArrayList pMainEntry = new ArrayList();


        public SruClient()
        {
            
        }
        
        #endregion
        
        #region Public properties
        public string rawXML
        {
            get { return prawXML; }
            set { prawXML = value; }
        }
        public object ReturnedStatusCode
        {
            get { return pStatusCode; }
            set { pStatusCode = value; }
        }
        public object ReturnedStatusDescription
        {
            get { return pStatusDescription; }
            set { pStatusDescription = value; }
        }

        public string LastQuery
        {
            get { return pLastQuery; }
            set { pLastQuery = value; }
        }

        public string RecordString
        {
            get { return pResultSet; }
            set { pResultSet = value; }
        }

        public ArrayList RecordSet
        {
            get { return pRecordSet; }
            // Assigning to RecordSet appends the assigned value as one new element instead of
            // replacing the list; an assigned ArrayList becomes a single nested item.
            set { pRecordSet.Add(value); }
        }

        public string baseURL
        {
            set { pbaseurl = value; }
            get { return pbaseurl; }
        }

        public string ErrorMessage
        {
            get { return pErrorMessage; }
            set { pErrorMessage = value; }
        }

        public bool IsMarc21
        {
            get { return pIsMarc21; }

            // Either value assigns the same pairs: title 245 $a, personal name 100 $a, corporate
            // name 110 $a, subject 150 $a and location subject 151 $a; only pIsMarc21 differs
            // afterwards.
            set 
            {
                if (value == true)
                {
                    _MARCObject.title.field= "245";
                    _MARCObject.title.subfield = "a";

                    _MARCObject.personal_name.field = "100";
                    _MARCObject.personal_name.subfield = "a";

                    _MARCObject.corporate_name.field = "110";
                    _MARCObject.corporate_name.subfield = "a";

                    _MARCObject.subject.field = "150";
                    _MARCObject.subject.subfield = "a";

                    _MARCObject.location_subject.field = "151";
                    _MARCObject.location_subject.subfield = "a";
                }
                else
                { 
                    
                    _MARCObject.title.field = "245";
                    _MARCObject.title.subfield = "a";

                    _MARCObject.personal_name.field= "100";
                    _MARCObject.personal_name.subfield = "a";

                    _MARCObject.corporate_name.field = "110";
                    _MARCObject.corporate_name.subfield = "a";

                    _MARCObject.subject.field = "150";
                    _MARCObject.subject.subfield = "a";

                    _MARCObject.location_subject.field = "151";
                    _MARCObject.location_subject.subfield = "a";
                }
                pIsMarc21 = value;
            }
        }

        public ArrayList MainEntry
        {
            get { return pMainEntry; }
            // Like RecordSet, assigning here appends one element rather than replacing the list.
            set { pMainEntry.Add(value); }
        }

        public ArrayList title
        {
            get { return ptitle; }
            // Assigning appends one element; the query methods add titles through the getter.
            set { ptitle.Add(value); }
        }

        private string User_Defined_Record_Schema
        {
            get { return pUser_Defined_Record_Schema; }
            set { pUser_Defined_Record_Schema = value; }
        }

        public string Set_Proxy
        {
            get { return pProxy; }
            // Null or empty means sruQuery sends requests without a proxy; any other text is
            // parsed as a Uri there, and sruQuery_Ex ignores this value.
            set { pProxy = value; }
        }
        public string RetrievedRecords
        {
            get { return pRetrievedRecords; }
            set { pRetrievedRecords = value; }
        }

        public string addedHTMLParams
        {
            get { return paddedHTMLParams; }
            set { paddedHTMLParams = value; }
        }

        public string Version
        {
            get { return pVersion; }
            set { pVersion = value; }
        }
        #endregion
        
        #region Functions

        /// <summary>
        /// Performs an SRU search; defines the query schema to MARCXML and returns the result to MARC21.
        /// </summary>
        /// <param name="sURL">The URL that defines the connection point.</param>
        /// <param name="intstart">The index value that defines where the search should begin.</param>
        /// <param name="intMax">The maximum number of records to return with this query.</param>
        /// <returns>Boolean value defining whether the search was successful or not.</returns>
        public bool sruQuery(string sURL, int intstart, int intMax)
        {
            // The schema is sent as recordSchema=MARC21XML; its lowercased fallback "marc21xml"
            // matches no case in the schema switch, so records without a known namespace string
            // add nothing to title or MainEntry.
            return sruQuery(sURL, intstart, intMax, "MARC21XML", true);
        }

        /// <summary>
        /// Performs an SRU search and returns the data to MARC21.
        /// </summary>       
        /// <param name="sURL">The query; defines the connection point.</param>
        /// <param name="intstart">The index value that defines where the search should begin.</param>
        /// <param name="intMax">The maximum number of records that should be returned from this query.</param>
        /// <param name="sSchema">Values of MARCXML or DC.</param>
        /// <returns>Boolean value defining whether the search was successful or not.</returns>
        public bool sruQuery(string sURL, int intstart, int intMax, string sSchema)
        {
            return sruQuery(sURL, intstart, intMax, sSchema, true);
        }

        /// <summary>
        /// Performs an SRU search.
        /// </summary>
        /// <param name="sQuery">Your preformatted query.</param>
        /// <param name="intstart">The index value that defines where the search should begin.</param>
        /// <param name="intMax">The maximum number of records that should be returned from this query.</param>
        /// <param name="sSchema">Values of MARCXML or DC.</param>
        /// <param name="toMARC">Not used by this method.</param>
        /// <returns>Boolean value defining whether the search was successful or not.</returns>
        public bool sruQuery(string sQuery, int intstart, int intMax, string sSchema, bool toMARC)
        {
            // Registers a process-wide callback that accepts a server certificate only when there
            // are no SSL policy errors, and turns off revocation list checks for every later
            // request in the process.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
            System.Net.ServicePointManager.CheckCertificateRevocationList = false;

            // Stored before the request so the per-record schema switch below can fall back to it.
            User_Defined_Record_Schema = sSchema.ToLower();

            IWebProxy myProxy = null;
            if (Set_Proxy != null)
            {
                try
                {
                    // When Set_Proxy holds a URI and a system proxy exists, requests go through a
                    // WebProxy for that URI; a malformed URI throws inside the try, the empty
                    // catch swallows it, and the request goes direct.
                    if (Set_Proxy != "")
                    {
                        Uri uri = new Uri(Set_Proxy);
                        IWebProxy proxy = WebRequest.GetSystemWebProxy();
                        if (proxy != null)
                        {
                            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                            myProxy = proxy;
                            myProxy = new WebProxy(uri);
                        }
                    }
                }
                catch { }
            }

            XmlDocument xDoc = new XmlDocument();
            // With no resolver, the LoadXml calls below do not fetch external DTDs or entities
            // named in the reply.
            xDoc.XmlResolver = null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);

            // The results of the previous search are cleared.
            RecordSet.Clear();
            title.Clear();
            MainEntry.Clear();
            // A failure in the request below leaves rawXML empty instead of holding the previous
            // reply.
            rawXML = "";

            XmlTextReader xReader;
            // Reset before the request so that a failed call does not leave the previous search's
            // hit count behind.
            RetrievedRecords = "0";
            try
            {
                // With baseURL "B", Version "1.1", query "dc.title=cats", schema "marcxml", start
                // 1 and max 10 this gives
                // "B?operation=searchRetrieve&version=1.1&query=dc.title=cats&recordSchema=marcxml&startRecord=1&maximumRecords=10";
                // the query goes in as given, so any URL escaping is the caller's job.
                string sURL = baseURL + "?operation=searchRetrieve&version=" + Version + "&query=" + sQuery + "&recordSchema="
                    + sSchema + "&startRecord=" + intstart.ToString() + "&maximumRecords=" + intMax.ToString() + addedHTMLParams;

                // Stored before sending, so LastQuery shows the attempted URL even when the
                // request then fails.
                LastQuery = sURL;

                HttpWebRequest wRequest = (HttpWebRequest)HttpWebRequest.Create(sURL);
                if (myProxy != null)
                {
                    wRequest.Proxy = myProxy;
                }
                wRequest.UserAgent = cUserAgent;

				
                //on error, retry the request with tls12 enabled
                WebResponse wResp = null;
                try
                {
                    wResp = wRequest.GetResponse();
                }
                catch (Exception)
                {
                    // These settings are process-wide: after any failure of the first attempt,
                    // later requests everywhere use TLS 1.2 only, send Expect: 100-continue, and
                    // allow up to 9999 connections per host.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.DefaultConnectionLimit = 9999;

                    // A fresh request is built with the same URL, proxy and user agent, so the
                    // retry differs from the first attempt only in the settings just changed.
                    wRequest = (HttpWebRequest)HttpWebRequest.Create(sURL);
                    if (myProxy != null)
                    {
                        wRequest.Proxy = myProxy;
                    }
                    wRequest.UserAgent = cUserAgent;
                    
                    try
                    {
                        wResp = wRequest.GetResponse();
                    }catch
                    {
                        //fail
                        ErrorMessage = "SSL/TLS connection type not supported.";
                        // Any exception from the retry, including an HTTP error status, ends here
                        // with this fixed message, and the status properties keep whatever values
                        // they held before.
                        return false; 
                    }
                }

                HttpWebResponse response = wResp as HttpWebResponse;
                ReturnedStatusCode = response.StatusCode;
                ReturnedStatusDescription = response.StatusDescription;

                StreamReader sReader = new StreamReader(wResp.GetResponseStream());
                // The whole body is read into memory and kept before parsing, so rawXML holds the
                // reply even if the XML later turns out to be malformed.
                prawXML = sReader.ReadToEnd();
                sReader.Close();

                // This constructor treats the string itself as the XML text, not as a file name or
                // URL.
                xReader = new XmlTextReader(prawXML, XmlNodeType.Document, null);
            }
            catch (System.Net.WebException wex)
            {
                // A WebException with an HTTP response, for example a 500 reply, also records that
                // response's status code and description; without a response only the message is
                // set.
                ErrorMessage = wex.Message + "\n\nUnable to connect to " + baseURL;
                System.Net.HttpWebResponse errorResponse = wex.Response as System.Net.HttpWebResponse;
                if (errorResponse != null)
                {
                    ReturnedStatusDescription = errorResponse.StatusDescription;
                    ReturnedStatusCode = errorResponse.StatusCode;
                }
                return false;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message + "\n\nUnable to connect to " + baseURL;
                return false;
            }

            // Element names are matched by substring so that prefixed names such as
            // "zs:recordData" are found too. ReadInnerXml moves the reader past the end of
            // recordData, so elements nested inside a record are never visited by this loop.
            while (xReader.Read())
            {
                switch (xReader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (xReader.Name.IndexOf("numberOfRecords") > -1)
                        {
                            RetrievedRecords = xReader.ReadString();
                        }

                        if (xReader.Name.IndexOf("recordData") > -1)
                        {
                            RecordSet.Add(xReader.ReadInnerXml());
                        }                        

                        if (xReader.Name.IndexOf("recordPosition") > -1)
                        {
                            // The position text is consumed and discarded here; only sruQuery_Ex
                            // uses it for paging.
                            xReader.ReadString();
                        }
                        break;
                }
            }
            xReader.Close();

            //determine the schema
            string schema = sSchema;
            // Each record is classified by the namespace text it contains, checked in order MODS,
            // Dublin Core, MARCXML. A record holding both the MODS and the MARC slim namespace
            // counts as "mods", and one holding none falls back to the caller's lowercased schema.
            for (int i = 0; i < RecordSet.Count; i++)
            {
                if (((string)RecordSet[i]).IndexOf("www.loc.gov/mods") > -1) schema = "mods";
                else if (((string)RecordSet[i]).IndexOf("purl.org/dc/elements/1.1/") > -1) schema = "dc";
                else if (((string)RecordSet[i]).IndexOf("www.loc.gov/MARC21/slim") > -1) schema = "marcxml";
                else schema = User_Defined_Record_Schema;

                switch (schema.ToLower())
                {
                    #region MODS
                    case "mods":

                        nsmgr = new XmlNamespaceManager(xDoc.NameTable);
                        nsmgr.AddNamespace("mods", "http://www.loc.gov/mods/v3");
                        try
                        {
                            // The MODS branch reads the record with a streaming reader rather than
                            // XPath, so the namespace manager set up just above is not consulted.
                            xReader = new XmlTextReader(((string)RecordSet[i]), System.Xml.XmlNodeType.Document, null);

                            bool isTitleSet = false;
                            string main_entry = "";
                            while (xReader.Read())
                            {
                                if (xReader.NodeType == XmlNodeType.Element)
                                {
                                    // The first title or mods:title element ends the scan and its
                                    // text becomes the record's title; a namePart met before it is
                                    // kept only as a candidate main entry.
                                    if (xReader.Name == "title" || xReader.Name == "mods:title")
                                    {
                                        title.Add(xReader.ReadString());
                                        isTitleSet = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(main_entry))
                                        {
                                            if (xReader.Name == "namePart" || xReader.Name == "mods:namePart")
                                                main_entry = xReader.ReadString();
                                        }
                                    }
                                }
                            }

                            // The name goes into MainEntry only when no title was found, and
                            // "Undefined" then stands in as the title, so each MODS record adds
                            // exactly one title and at most one name. MainEntry positions
                            // therefore do not match title positions.
                            if (!isTitleSet)
                            {
                                if (!string.IsNullOrEmpty(main_entry))
                                    MainEntry.Add(main_entry);

                                title.Add("Undefined");
                            }
                        }
                        catch
                        {
                            // A parse error in any record ends the whole call with false, keeping
                            // the entries already added for earlier records.
                            return false;
                        }
                        break;
                    #endregion

                    #region Dublin Core
                    case "dc":

                        nsmgr = new XmlNamespaceManager(xDoc.NameTable);
                        nsmgr.AddNamespace("srw_dc", "info:srw/schema/1/dc-schema");
                        nsmgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
                        
                        try
                        {
                            xReader = new XmlTextReader(((string)RecordSet[i]), System.Xml.XmlNodeType.Document, null);
                            bool title_set = false;
                            string main_entry = "";
                            while (xReader.Read())
                            {
                                if (xReader.NodeType == XmlNodeType.Element)
                                {
                                    // Substring matching means "dc:title" and any other element
                                    // name containing "title" counts; the first one ends the scan,
                                    // just as in the MODS branch.
                                    if (xReader.Name.IndexOf("title") > -1)
                                    {
                                        title.Add(xReader.ReadString());
                                        title_set = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(main_entry))
                                        {
                                            // The first element whose name contains "creator",
                                            // such as "dc:creator", gives the candidate main
                                            // entry, kept only when no title is found.
                                            if (xReader.Name.IndexOf("creator") > -1)
                                                main_entry = xReader.ReadString();
                                        }
                                    }


                                }
                            }

                            if (!title_set)
                            {
                                if (!string.IsNullOrEmpty(main_entry))
                                    MainEntry.Add(main_entry);

                                title.Add("Undefined");
                            }
                        }
                        catch
                        {
                            return false;
                        }

                        break;
                    #endregion
                    #region MARC XML
                    case "marcxml":

                        try
                        {
                            XmlNodeList XNL = null;
                            XmlNodeList XNL2 = null;
                            nsmgr = new XmlNamespaceManager(xDoc.NameTable);

                            // The shared xDoc is reloaded with each record, so the XPath queries
                            // below see only the current record.
                            xDoc.LoadXml(((string)RecordSet[i]));



                            // A record whose text contains "marc:" is read with prefixed paths.
                            // These paths start at the document node, so they match only when
                            // record is the root element of the recordData content.
                            if (((string)RecordSet[i]).IndexOf("marc:") > -1)
                            {
                                nsmgr.AddNamespace("marc", "http://www.loc.gov/MARC21/slim");

                                XNL = xDoc.SelectNodes("marc:record/marc:datafield[@tag='245']/marc:subfield[@code='a']", nsmgr);

                                //trap for cases where the schema is marc, but there is not an associated namespace
                                if (XNL == null)
                                {
                                    nsmgr = new XmlNamespaceManager(xDoc.NameTable);
                                    nsmgr.AddNamespace("", "http://www.loc.gov/MARC21/slim");
                                    XNL = xDoc.SelectNodes("record/datafield[@tag='245']/subfield[@code='a']", nsmgr);
                                }

                                // In this prefixed branch every 245 $a is added, so a record with
                                // two 245 fields adds two titles.
                                foreach (XmlNode xNOD in XNL)
                                {
                                    title.Add(xNOD.InnerText);

                                }

                                // Every 1XX $a of the record is added as a main entry.
                                XNL2 = xDoc.SelectNodes("marc:record/marc:datafield[starts-with(@tag,'1')]/marc:subfield[@code='a']", nsmgr);

                                if (XNL2 == null)
                                {
                                    nsmgr = new XmlNamespaceManager(xDoc.NameTable);
                                    nsmgr.AddNamespace("", "http://www.loc.gov/MARC21/slim");

                                    XNL2 = xDoc.SelectNodes("record/datafield[starts-with(@tag,'1')]/subfield[@code='a']]", nsmgr);
                                }

                                foreach (XmlNode xNOD in XNL2)
                                {
                                    MainEntry.Add(xNOD.InnerText);
                                }
                            }
                            else
                            {
                                // Elements in the slim default namespace need a prefix in XPath
                                // 1.0, so the namespace is bound to "n1" and the paths use that
                                // prefix.
                                if (((string)RecordSet[i]).ToLower().IndexOf("www.loc.gov/marc21/slim") > -1)
                                {
                                    nsmgr.AddNamespace("n1", "http://www.loc.gov/MARC21/slim");
                                    XNL = xDoc.SelectNodes("n1:record/n1:datafield[@tag='245']/n1:subfield[@code='a']", nsmgr);

                                    //add another read to search for the main entry card in the bib record
                                    XNL2 = xDoc.SelectNodes("n1:record/n1:datafield[starts-with(@tag,'1')]/n1:subfield[@code='a']", nsmgr); 
                                }
                                else
                                {
                                    // Binding the empty prefix does not change how unprefixed
                                    // XPath names match; these paths find records whose elements
                                    // carry no namespace at all.
                                    nsmgr.AddNamespace("", "http://www.loc.gov/MARC21/slim");
                                    XNL = xDoc.SelectNodes("record/datafield[@tag='245']/subfield[@code='a']", nsmgr);
                                    
                                    XNL2 = xDoc.SelectNodes("record/datafield[starts-with(@tag,'1')]/subfield[@code='a']", nsmgr);
                                }

                                // Unlike the prefixed branch, only the first 245 $a is added here.
                                foreach (XmlNode xNOD in XNL)
                                {
                                    title.Add(xNOD.InnerText);
                                    break;
                                }

                                if (XNL2 != null)
                                {
                                    // Only the first 1XX $a is taken, so a record with both 100
                                    // and 110 fields adds only the 100 $a.
                                    foreach (XmlNode xNOD in XNL2)
                                    {
                                        MainEntry.Add(xNOD.InnerText);
                                        break;
                                    }
                                }
                            }

                            // A record with no 245 $a match adds "Undefined" as its title; in the
                            // prefixed branch one that matched adds as many titles as it has 245
                            // $a subfields.
                            if (XNL.Count <= 0) { title.Add("Undefined"); }
                        }
                        catch
                        {
                            return false;
                        }
                        break;
                    #endregion
                }
            }
            // True means the request and parsing succeeded, even when numberOfRecords is 0 and
            // RecordSet is empty.
            return true;
        }

        /// <summary>
        /// Returns true only when the SSL policy check reported no errors; sruQuery_Ex installs
        /// this as the certificate callback.
        /// </summary>
        public bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }


        /// <summary>
        /// Performs an SRU search.  This algorithm keeps searching through SRU result sets until it retrieves results equal to,
        /// or greater than what you request.
        /// </summary>
        /// <param name="sQuery">Your preformatted query.</param>
        /// <param name="intstart">The index value that defines where the search should begin.</param>
        /// <param name="intMax">The maximum number of records that should be returned from this query.</param>
        /// <param name="sSchema">Values of MARCXML or DC.</param>
        /// <returns>Boolean value defining whether the search was successful or not.</returns>
        public bool sruQuery_Ex(string sQuery, int intstart, int intMax, string sSchema, int total)
        {
            // Plain assignment replaces the whole process-wide callback, dropping any handlers
            // that sruQuery added.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);


            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable); 

            XmlTextReader xReader;
            try
            {
                string tmpString = "";
                // This URL always uses version 1.1 and, unlike sruQuery, goes out with no proxy
                // and no TLS retry; the query is inserted unescaped.
                HttpWebRequest wRequest = (HttpWebRequest)HttpWebRequest.Create(baseURL + "?operation=searchRetrieve&version=1.1&query=" + sQuery + "&recordSchema="
                    + sSchema + "&startRecord=" + intstart.ToString() + "&maximumRecords=" + intMax.ToString() + addedHTMLParams);

                wRequest.UserAgent = cUserAgent;

                WebResponse wResp = wRequest.GetResponse();

                HttpWebResponse response = wResp as HttpWebResponse;
                ReturnedStatusCode = response.StatusCode;
                ReturnedStatusDescription = response.StatusDescription;

                StreamReader sReader = new StreamReader(wResp.GetResponseStream());
                tmpString = sReader.ReadToEnd();
                // Pages accumulate across the recursive calls, and neither rawXML nor RecordSet is
                // cleared here, so the caller resets them before the first call. Titles and main
                // entries are not extracted by this method.
                prawXML += tmpString;
                sReader.Close();

                xReader = new XmlTextReader(tmpString, XmlNodeType.Document, null);
            }
            catch (System.Net.WebException wex)
            {
                ErrorMessage = wex.Message + "\n\nUnable to connect to " + baseURL;
                System.Net.HttpWebResponse errorResponse = wex.Response as System.Net.HttpWebResponse;
                if (errorResponse != null)
                {
                    ReturnedStatusDescription = errorResponse.StatusDescription;
                    ReturnedStatusCode = errorResponse.StatusCode;
                }
                return false;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message + "\n<br>Unable to connect to " + baseURL;
                return false;
            }

            // Starts at "1" and ends holding the last recordPosition text on the page, which the
            // paging test below treats as the highest position retrieved so far.
            string recPos = "1";
            while (xReader.Read())
            {
                switch (xReader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (xReader.Name.IndexOf("numberOfRecords") > -1)
                        {
                            RetrievedRecords = xReader.ReadString();
                        }

                        if (xReader.Name.IndexOf("recordData") > -1)
                        {
                            RecordSet.Add(xReader.ReadInnerXml());
                       }
                        if (xReader.Name.IndexOf("recordPosition") > -1)
                        {
                            recPos = xReader.ReadString();
                        }
                        break;
                }
            }



            // With total 25, 100 hits and a server returning 10 records per page, the first page
            // ends at position 10, so the next call asks for start 11 and max 15. That page ends
            // at 20, giving start 21 and max 5, and the page ending at 25 stops the recursion. A
            // non-numeric numberOfRecords or recordPosition makes Convert.ToInt32 throw a
            // FormatException, which this method does not catch.
            if ((Convert.ToInt32(recPos) < Convert.ToInt32(RetrievedRecords)) && (Convert.ToInt32(recPos) < total))
            {
                // Each recursive call installs the certificate callback again and appends its
                // page; the first failing page returns false through the whole chain, keeping the
                // pages already added.
                return sruQuery_Ex(sQuery, Convert.ToInt32(recPos) + 1, total - Convert.ToInt32(recPos), sSchema, total);
            }

            return true;
        }

        #endregion




    }
}
