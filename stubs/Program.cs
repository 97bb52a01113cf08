// Stand-in for the Azure DevOps work item server, which can't be had here: a small HttpListener
// server on localhost that creates work items from the JSON Patch requests that WorkItemMigrator
// sends, and prints one line per request to its standard output.
// Usage: mono AzureDevOpsStub.exe PORT PAT
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureDevOpsStub
{
    class Program
    {
        private static int nextId = 1;

        static void Main(string[] args)
        {
            string port = args[0];
            string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(":" + args[1]));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://localhost:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                int status = 200;
                string body;
                try
                {
                    body = CreateWorkItem(context.Request, expected);
                }
                catch (RefusedException exp)
                {
                    status = exp.Status;
                    body = exp.Message;
                }
                Console.WriteLine(status == 200 ? body : status + " " + body);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        // PATCH /COLLECTION/PROJECT/_apis/wit/workitems/$TYPE with a JSON Patch array of "add"
        // operations on /fields/... creates a work item and returns it as JSON.
        private static string CreateWorkItem(HttpListenerRequest request, string expected)
        {
            // Only Basic credentials with an empty user name match here, whereas Azure DevOps
            // takes a PAT with any user name.
            if (request.Headers["Authorization"] != expected)
                throw new RefusedException(401, "Unauthorized: the personal access token is not valid.");
            string[] segments = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (request.HttpMethod != "PATCH" || segments.Length != 6 || segments[2] != "_apis" || segments[3] != "wit"
                || segments[4].ToLower() != "workitems" || !segments[5].StartsWith("$") || segments[5].Length == 1)
                throw new RefusedException(404, "Not found: " + request.Url.AbsolutePath);

            JArray operations;
            try
            {
                // The Content-Type header is never checked, unlike Azure DevOps, which refuses a
                // JSON Patch body not sent as application/json-patch+json.
                operations = JArray.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            }
            catch (JsonException exp)
            {
                throw new RefusedException(400, "The body is not a JSON Patch array: " + exp.Message);
            }
            var fields = new JObject();
            foreach (JToken operation in operations)
            {
                string path = (string)operation["path"] ?? "";
                if ((string)operation["op"] != "add" || !path.StartsWith("/fields/") || path.Length == "/fields/".Length)
                    throw new RefusedException(400, "Only add operations on /fields/ are supported: " + operation.ToString(Formatting.None));
                fields[path.Substring("/fields/".Length)] = operation["value"];
            }
            if (string.IsNullOrEmpty((string)fields["System.Title"]))
                throw new RefusedException(400, "The field System.Title is required.");
            fields["System.TeamProject"] = segments[1];
            fields["System.WorkItemType"] = segments[5].Substring(1);

            int id = nextId++;
            // Only the sent fields plus project and type come back, whereas Azure DevOps also
            // fills in fields such as System.State and System.CreatedBy.
            var item = new JObject
            {
                ["id"] = id,
                ["rev"] = 1,
                ["fields"] = fields,
                ["url"] = "http://localhost:" + request.Url.Port + "/" + segments[0] + "/" + segments[1] + "/_apis/wit/workItems/" + id
            };
            return item.ToString(Formatting.None);
        }

        private class RefusedException : Exception
        {
            public int Status { get; }

            public RefusedException(int status, string message) : base(message)
            {
                Status = status;
            }
        }
    }
}
