// Stand-in for the Model program (a 3D model viewer): answers the external requests that the Model
// Connector plug-in sends to http://localhost:8084/ExternalRequest, working on a model file of its own,
// one element a line: ElementId,CBS code,Quantity. Each element carries one tag, CBS, its CBS code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ModelStandIn
{
    public class ModelServer : IDisposable
    {
        private readonly List<Element> mElements;

        private readonly HttpListener mListener = new HttpListener();

        public ModelServer(string modelFile)
        {
            mElements = File.ReadAllLines(modelFile).Where(line => line.Trim().Length > 0).Select(line => new Element(line.Split(','))).ToList();
        }

        // The CBS items sent by the plug-in, by DtoUid, each with the fields of its request
        public Dictionary<string, Dictionary<string, string>> CbsItems { get; } = new Dictionary<string, Dictionary<string, string>>();

        public List<string> Selection { get; } = new List<string>();

        public bool IsSelectionFramed { get; private set; }

        public static void Main(string[] args)
        {
            var server = new ModelServer(args[0]);
            server.Start();
            Console.WriteLine($"Model stand-in: {server.mElements.Count} elements from {args[0]}, listening on http://localhost:8084/ until stopped");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Prefixes.Add("http://localhost:8084/");
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mListener.Close();
        }

        private string Handle(string request)
        {
            string[] lines = request.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            var fields = new Dictionary<string, string>();
            foreach (string line in lines.Skip(1).Where(line => line.Contains('=')))
            {
                fields[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            switch (lines[0])
            {
                case "CREATE DTO":
                    CbsItems[fields["DtoUid"]] = fields;
                    Console.WriteLine($"CREATE DTO: {string.Join(", ", fields.Select(field => field.Key + "=" + field.Value))}");
                    return "OK";
                case "SELECT TAG":
                    return SelectTag(fields);
                case "REQUEST ESTIMATE QUANTITIES":
                    return EstimateQuantities();
                default:
                    Console.WriteLine($"Unknown request: {lines[0]}");
                    return $"ERROR Unknown request: {lines[0]}";
            }
        }

        private string SelectTag(Dictionary<string, string> fields)
        {
            if (fields["ClearPreviousSelection"] == "true")
            {
                Selection.Clear();
            }
            var tagged = mElements.Where(element => fields["tagName"] == "CBS" && element.Cbs == fields["tagValue"]).ToList();
            if (tagged.Count == 0 && fields["ClearSelectionOnMissingTag"] == "true")
            {
                Selection.Clear();
            }
            Selection.AddRange(tagged.Select(element => element.Id).Except(Selection).ToList());
            IsSelectionFramed = fields["FrameSelected"] == "true";
            Console.WriteLine($"SELECT TAG {fields["tagName"]}={fields["tagValue"]}: selection [{string.Join(", ", Selection)}]{(IsSelectionFramed ? ", framed" : "")}");
            return "OK";
        }

        private string EstimateQuantities()
        {
            var answer = new StringBuilder("OK\r\n");
            foreach (var elements in mElements.GroupBy(element => element.Cbs))
            {
                var item = CbsItems.Values.FirstOrDefault(fields => fields["DtoName"] == elements.Key && fields["DtoIsGroup"] != "true");
                answer.Append($"CBS={(item == null ? elements.Key : item["DtoUid"])}\r\n");
                answer.Append($"QTY={elements.Sum(element => element.Quantity).ToString(CultureInfo.InvariantCulture)}\r\n");
                answer.Append($"Units={(item == null ? "" : item["Units"])}\r\n");
            }
            Console.WriteLine($"REQUEST ESTIMATE QUANTITIES: {answer.ToString().Replace("\r\n", " ")}");
            return answer.ToString();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                string answer = "Not found";
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/ExternalRequest")
                {
                    answer = Handle(new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd());
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                byte[] body = Encoding.ASCII.GetBytes(answer);
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private class Element
        {
            public Element(string[] values)
            {
                Id = values[0].Trim();
                Cbs = values[1].Trim();
                Quantity = double.Parse(values[2], CultureInfo.InvariantCulture);
            }

            public string Id { get; }

            public string Cbs { get; }

            public double Quantity { get; }
        }
    }
}
