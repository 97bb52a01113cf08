/*
 * Reads app settings once at startup, then turns each data row of every sheet in a spreadsheet
 * into a new work item created through the work item REST API. A CSV mapping file links
 * spreadsheet column headers to work item field paths and says whether a value is turned into
 * HTML. Each row becomes a JSON Patch array of add operations, sent as one PATCH request. Rows
 * that fail are logged to an error file and the import goes on. A missing mapping column stops the
 * import.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using ExcelDataReader;
using System.Text;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using System.Data;

namespace WorkItemMigrator
{
    class Program
    {
        #region variables
        /// <summary>
        /// If a key is absent from app settings, AppSettings returns null and ToString throws while
        /// the class is being initialised, so no code in Main runs.
        /// </summary>
        private static string pat = ConfigurationManager.AppSettings["PAT"].ToString();
        private static string collectionURL = ConfigurationManager.AppSettings["CollectionURL"].ToString();
        private static readonly string projectName = ConfigurationManager.AppSettings["TeamProject"].ToString();
        private static readonly string workitemType = ConfigurationManager.AppSettings["WorkItemType"].ToString();
        private static readonly string mappingFile = ConfigurationManager.AppSettings["MappingFile"].ToString();
        private static readonly string dataFile = ConfigurationManager.AppSettings["DataFile"].ToString();
        private static readonly string apiVersion = ConfigurationManager.AppSettings["APIVersion"].ToString();
        private static readonly string errorLog = ConfigurationManager.AppSettings["ErrorLog"].ToString();
        /// <summary>
        /// Basic authentication with an empty user name: the encoded text is a colon followed by
        /// the personal access token.
        /// </summary>
        private static readonly string _credentials = Convert.ToBase64String(
           System.Text.Encoding.ASCII.GetBytes(string.Format("{0}:{1}", "", pat)));
        //object to store required config items
        private static Configuration _configuration = new Configuration { UriString = collectionURL, VersionNumber = apiVersion, PersonalAccessToken = pat };

        #endregion variables
        static void Main(string[] args)
        {
            #region argument checks
            //validate urls
            if (!collectionURL.EndsWith("/")) collectionURL += "/";
            // _configuration captured the URL before the trailing slash was added, so it must be
            // set again here. The request URLs are built from _configuration.UriString, not from
            // collectionURL.
            _configuration.UriString = collectionURL;
            #endregion argument checks
            CreateWorkItem(workitemType, projectName);
        }
        private static bool CreateWorkItem(string type, string projectName)
        {
            object[] operations;


            // The mapping file's first line is a header, so it is not counted. For example, a
            // header plus three mapping lines gives 4 lines, so count is 3 and the array has three
            // slots.
            int count = CountLinesInFile(mappingFile) - 1;
            using (var stream = File.Open(dataFile, FileMode.Open, FileAccess.Read))
            {
                // One array is shared by all rows and sheets. Each row overwrites slots 0 to
                // count-1 in mapping-file order before it is sent.
                operations = new object[count];

                using (var reader = ExcelReaderFactory.CreateReader(stream))
                {
                    // NextResult moves to the next sheet, so every sheet is imported, each with
                    // the column positions of its own header row.
                    do
                    {
                        Dictionary<string, int> excelColumnMapping = new Dictionary<string, int>();
                        // The first row of each sheet holds column headers, and those headers are
                        // the keys that mapping lines refer to.
                        reader.Read(); //one time read for the heading
                        FillExcelColumnPositionMapping(excelColumnMapping, reader);

                        while (reader.Read())
                        {
                            // Column 0 is only used to label progress and error log entries;
                            // an empty cell gives an empty label.
                            var Id = Convert.ToString(reader.GetValue(0));
                            bool outcome = false;
                            Console.Write("{0}{1}", "Now processing ID: ", Id.ToString());

                            //get the fields values from the excel sheet
                            //and replace value for html special chars, return is replace line break by br to show a multi line text in currect format 
                            char[] MyDelimiter = { ',' };
                            // The mapping file is opened again for every data row. The ReadLine
                            // just after it discards the header line, so k starts at slot 0 with
                            // the first mapping.
                            var mappingReader = new StreamReader(mappingFile);
                            var patchLine = mappingReader.ReadLine();
                            int k = 0;
                            int excelPos = 0;
                            string excelField = "";
                            string excelValue = "";
                            string workItemField = "";
                            string wordoption = "";

                            while ((patchLine = mappingReader.ReadLine()) != null)
                            {
                                // Fields are split on commas only, so a field name or option that
                                // contains a comma would shift the columns. Index 0 is the
                                // spreadsheet header, 1 is the work item field and 3 is the format
                                // option.
                                string[] words = patchLine.Split(MyDelimiter);
                                excelField = words[0].ToString().ToUpper();
                                workItemField = words[1].ToString();
                                wordoption = words[3].ToString().ToUpper();

                                try
                                {
                                    // The lookup is upper-case on both sides, so header matching
                                    // ignores case. A header that is not on the sheet throws
                                    // KeyNotFoundException.
                                    excelPos = excelColumnMapping[excelField];
                                }
                                catch (Exception exp)
                                {
                                    Console.WriteLine("The mapping is missing or incorrect for the excel field " + excelField.ToString());
                                    File.AppendAllLines(errorLog, new[] { "The mapping is missing or incorrect for the excel field ", excelField.ToString() });
                                    File.AppendAllLines(errorLog, new[] { "Error Details: ", exp.Message.ToString() });

                                    // Returning here abandons the current row, the rest of the
                                    // sheet and all later sheets.
                                    return false;
                                }

                                try
                                {
                                    // The option was upper-cased, so "html" in any case selects
                                    // the HTML conversion.
                                    if (wordoption.ToString() == "HTML")
                                    {
                                        // Angle brackets are escaped before line breaks become <br
                                        // />, so the inserted tag itself is not escaped. Both
                                        // "\r\n" and "\n" line breaks are converted.
                                        excelValue = reader.GetValue(excelPos).ToString().Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r\n", "<br />").Replace("\n", "<br />");
                                    }
                                    else
                                    {
                                        excelValue = reader.GetValue(excelPos).ToString();
                                    }
                                }catch(NullReferenceException)
                                {
                                    excelValue = "";
                                }

                                 if(excelValue!=null)
                                    operations[k] = new { op = "add", path = "/fields/" + workItemField.ToString(), value = excelValue };

                                k++;
                            }
                            mappingReader.Dispose();

                            var result = "";
                            using (var http = new HttpClient())
                            {
                                http.DefaultRequestHeaders.Accept.Clear();
                                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json-patch+json"));
                                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _credentials);

                                StringContent content = new StringContent(JsonConvert.SerializeObject(operations), System.Text.Encoding.UTF8, "application/json-patch+json");

                                // The "$" + type segment makes this a create request for a new
                                // item of that type in the project. bypassRules=true asks the
                                // service to skip work item rule validation.
                                HttpRequestMessage message = new HttpRequestMessage(new HttpMethod("PATCH"), _configuration.UriString + projectName + "/_apis/wit/workitems/$" + type + "?bypassRules=true&api-version=" + apiVersion)
                                {
                                    Content = content
                                };

                                // .Result blocks until the request finishes, so rows are sent one
                                // at a time, in order.
                                var response = http.SendAsync(message).Result;

                                outcome = response.IsSuccessStatusCode;
                                // The response body is read in both cases. On failure it is
                                // written to the error log as the error details.
                                result = response.Content.ReadAsStringAsync().Result;
                            }



                            if (outcome)
                                Console.WriteLine(". Done.");
                            else
                            {
                                Console.WriteLine(". Failed.");
                                File.AppendAllLines(errorLog, new[] { "Now processing ID: ", Id.ToString() });
                                File.AppendAllLines(errorLog, new[] { "Error Details: ", result.ToString() });
                            }
                        }

                    } while (reader.NextResult());
                }

            }


            // Returns true once every sheet has been read, even if some rows failed. Those rows
            // appear only in the console and the error log.
            return true;
        }
        private static void FillExcelColumnPositionMapping(Dictionary<string, int> excelColumnMapping, IExcelDataReader reader)
        {
            // The header text is upper-cased, so two headers that differ only in case collide.
            // Dictionary.Add then throws ArgumentException.
            var columnCount = reader.FieldCount;
            for (var i = 0; i < columnCount; i++)
            {
                excelColumnMapping.Add(reader.GetValue(i).ToString().ToUpper(), i);
            }
        }
        /// <summary>
        /// Builds one JSON Patch operation that appends a Hierarchy-Reverse relation, which makes
        /// the feature the parent of the PBI, then sends it through AddLink.
        /// </summary>
        private static void LinkPbiToFeature()
        {
            int featureId = 9853;

            int pbiId = 9868;

            var operations = new object[1];

            operations[0] = new
            {
                op = "add",
                path = "/relations/-",
                value = new
                {
                    rel = "System.LinkTypes.Hierarchy-Reverse",
                    url = _configuration.UriString + "/_apis/wit/workitems/" + featureId.ToString(),
                    attributes = new
                    {
                        comment = "linking pbi to feature"
                    }
                }
            };
            AddLink(pbiId, operations);
        }

        /// <summary>
        /// Sends the given patch operations to an existing work item by ID, outside any project
        /// path. Returns whether the service answered with a success status.
        /// </summary>
        private static bool AddLink(int pbiId, object[] patchWorkItem)
        {

            using (var Http = new HttpClient())
            {
                Http.DefaultRequestHeaders.Accept.Clear();
                Http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _credentials);
                StringContent content = new StringContent(JsonConvert.SerializeObject(patchWorkItem), Encoding.UTF8, "application/json-patch+json");

                // UriString already ends with "/" after Main runs, so "_apis" is appended
                // directly. The API version is fixed here instead of coming from settings.
                HttpRequestMessage message = new HttpRequestMessage(new HttpMethod("PATCH"), _configuration.UriString + "_apis/wit/workitems/" + pbiId.ToString() + "?api-version=2.2")
                {
                    Content = content
                };
                var response = Http.SendAsync(message).Result;
                var result = response.Content.ReadAsStringAsync().Result;
                return response.IsSuccessStatusCode;
            }

        }

        /// <summary>
        /// Counts every line, including the header and blank lines. A blank line still takes a slot
        /// in CreateWorkItem's operations array.
        /// </summary>
        private static int CountLinesInFile(string mappingFile)
        {
            int count = 0;

            using (StreamReader r = new StreamReader(mappingFile))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
