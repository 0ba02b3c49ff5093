/*
 * Builds request URIs and form bodies for the update server, whose host comes from the
 * CertifyServerInfo app setting, and turns its JSON replies into typed tables. GetUriCertify
 * builds a query URI, GetStream opens it, and MakeDataTable reads that stream into a DataTable
 * whose column types the reply itself names. GetPostUri and PostUri send a form-encoded POST and
 * read the text reply as a boolean. GetStream answers failures with null and PostUri answers reply
 * failures with false, so callers check those values rather than catch exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;

namespace Melralia.China.Client.U2
{
    public class ServerApi
    {
        public static string CertifyServerInfo
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["CertifyServerInfo"];
            }
        }

        #region GetUriCertify : ERP-U Uri 호출
        /// <summary>
        /// Controller Action (Method) 호출
        /// </summary>
        /// <param name="ControllerName">서비스명</param>
        /// <param name="Models">ERP-U 요청서　모델 Dictionary Key</param>
        /// <param name="Values">ERP-U 요청서　모델 Dictionary Value</param>
        public static string GetUriCertify(string ControllerName, string[] Models, string[] Values)
        {
            string Uri = "http://" + CertifyServerInfo + "/api/" + ControllerName + "/";
            for (int i = 0; i < Models.Length; i++)
            {
                if (i == 0)
                    Uri += "?" + Models[i] + "=" + WebUtility.UrlEncode(Values[i]);
                else
                    Uri += "&" + Models[i] + "=" + WebUtility.UrlEncode(Values[i]);
            }

            return Uri;
        }

        /// <summary>
        /// Sends no request; it returns the same URI string that GetUriCertify builds for the same
        /// arguments.
        /// </summary>
        public static string GetAsyncString(string ControllerName, string[] Models, string[] Values)
        {
            string Uri = "http://" + CertifyServerInfo + "/api/" + ControllerName + "/";
            for (int i = 0; i < Models.Length; i++)
            {
                if (i == 0)
                    Uri += "?" + Models[i] + "=" + WebUtility.UrlEncode(Values[i]);
                else
                    Uri += "&" + Models[i] + "=" + WebUtility.UrlEncode(Values[i]);
            }

            return Uri;
        }

        public static Stream GetStream(string uri)
        {
            WebClient webClient = new WebClient();
            try
            {
                // OpenRead issues a GET and hands back the response body stream, which the caller
                // must close. Any network or HTTP error is turned into null.
                return webClient.OpenRead(uri);
            }
            catch
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Expects a JSON object with string arrays dataColumnType and dataColumns plus a dataTable
        /// array of rows. The JSON is converted once to XML under a jsonData root so that two
        /// DataSets can read it: one for the table structure and one for the row values.
        /// </summary>
        public static DataTable MakeDataTable(Stream stream)
        {
            string strData = new StreamReader(stream).ReadToEnd();
            JObject jObj = JObject.Parse(strData);

            JArray dataType = JArray.Parse(jObj["dataColumnType"].ToString());
            JArray dataColumn = JArray.Parse(jObj["dataColumns"].ToString());

            string[] resultDataType = dataType.ToObject<string[]>();
            string[] resultDataColumn = dataColumn.ToObject<string[]>();

            // Each entry of the dataTable array becomes a dataTable element, which is how both
            // DataSets end up with a table of that name.
            XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(strData, "jsonData");

            #region Schema

            DataSet dsSchema = new DataSet();
            dsSchema.ReadXmlSchema(new XmlNodeReader(xmlDoc));

            #endregion

            #region dsResult_Tmp

            DataSet dsResult_Tmp = new DataSet();
            dsResult_Tmp.ReadXml(new XmlNodeReader(xmlDoc));

            // An empty row array produces no dataTable element, so a table holding the listed
            // column names, all typed as string, is added to both sets so that the steps below
            // still find it.
            if (dsResult_Tmp.Tables["dataTable"] == null)
            {
                DataTable emptyTable = new DataTable("dataTable");
                for (int i = 0; i < resultDataColumn.Length; i++)
                    emptyTable.Columns.Add(resultDataColumn[i]);

                dsSchema.Tables.Add(emptyTable.Copy());
                dsResult_Tmp.Tables.Add(emptyTable.Copy());
            }

            #endregion

            #region Columns Type

            // Types are applied by position, so the i-th type name, resolved through Type.GetType
            // (for example System.Int32), goes to the i-th column, and the type list must follow
            // the column order of the schema table.
            for (int i = 0; i < resultDataType.Length; i++)
                dsSchema.Tables["dataTable"].Columns[i].DataType = Type.GetType(resultDataType[i]);

            #endregion

            // Copies the rows from the untyped table into the typed one; a value that cannot be
            // converted raises FillError, which FillErrorHandler handles.
            dsSchema.Tables["dataTable"].Load(dsResult_Tmp.Tables["dataTable"].CreateDataReader(), LoadOption.OverwriteChanges, FillErrorHandler);

            return dsSchema.Tables["dataTable"];
        }


        /// <summary>
        /// Rebuilds the failing row one value at a time. A value already of its column's type is
        /// kept, an Int32 column takes the parsed number or 0, and any other type goes through
        /// Convert.ChangeType with 0m as the fallback. For example, "12a" in an Int32 column
        /// becomes 0.
        /// </summary>
        private static void FillErrorHandler(object sender, FillErrorEventArgs e)
        {
            // Only a FormatException is echoed to the console, showing the row's first value;
            // other errors are converted without a message.
            if (e.Errors.GetType() == typeof(System.FormatException))
            {
                Console.WriteLine("Error when attempting to update the value: {0}", e.Values[0]);
            }

            object[] values = new object[e.Values.Length];
            for (int i = 0; i < e.Values.Length; i++)
            {
                values[i] = e.Values[i];
                if (e.DataTable.Columns[i].DataType != e.Values[i].GetType())
                {
                    switch (e.DataTable.Columns[i].DataType.ToString())
                    {
                        case "System.Int32":
                            int iValue;
                            values[i] = int.TryParse(e.Values[i].ToString(), out iValue) ? iValue : 0;
                            break;
                        default:
                            try { values[i] = Convert.ChangeType(e.Values[i], e.DataTable.Columns[i].DataType); }
                            catch { values[i] = 0m; }
                            break;
                    }
                }
            }

            // The handler adds the rebuilt row itself, and Continue tells Load to move on to the
            // next row instead of throwing.
            e.DataTable.Rows.Add(values);
            e.Continue = true;
        }

        #region GetPostUri : Post 스트링 생성
        /// <summary>
        /// Post 스트링 생성
        /// </summary>
        /// <param name="ControllerName">서비스명</param>
        /// <param name="Models">ERP-U 요청서　모델 Dictionary Key</param>
        /// <param name="Values">ERP-U 요청서　모델 Dictionary Value</param>
        public static string GetPostUri(string ControllerName, string[] Models, string[] Values)
        {
            string Uri = string.Empty;
            for (int i = 0; i < Models.Length; i++)
            {
                if (i == 0) Uri += Models[i] + "=" + WebUtility.UrlEncode(Values[i]);
                else Uri += "&" + Models[i] + "=" + WebUtility.UrlEncode(Values[i]);
            }
            return Uri;
        }
        #endregion

        #region PostUri : ERP-U Uri 호출
        /// <summary>
        /// Post 호출
        /// </summary>
        /// <param name="PostData">PostData : GetPostUri로 만들어진 스트링 값</param>
        /// <returns>bool</returns>
        public static bool PostUri(string ControllerName, string PostData)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create("http://" + CertifyServerInfo + "/api/" + ControllerName);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";

            byte[] bytes = Encoding.Default.GetBytes(PostData);
            // ContentLength has to be set to the byte count before GetRequestStream is called.
            webRequest.ContentLength = bytes.Length;
            Stream reqStream = webRequest.GetRequestStream();
            reqStream.Write(bytes, 0, bytes.Length);
            reqStream.Close();

            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                Stream resStream = webResponse.GetResponseStream();
                StreamReader resStreamReader = new StreamReader(resStream, Encoding.Default);

                // Only a body that Convert.ToBoolean accepts, such as True or false, gives a
                // result; any other text or a failed response ends in the catch and returns false.
                // The response is disposed after the body is read.
                using (webResponse) return Convert.ToBoolean(resStreamReader.ReadToEnd());
            }
            catch
            {
                return false;
            }
        }
        #endregion

    }
}
