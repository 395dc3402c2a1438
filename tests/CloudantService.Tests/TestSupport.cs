using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using CloudantService.Domain.Repository;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudantService.Tests
{
    /// <summary>
    /// The service's own database, emptied before each test (the translated texts stay).
    /// </summary>
    public static class Database
    {
        public static readonly string ConnectionString = new TrajectoryRepository().GetConnectionString("WorkFlow");

        public static void Reset()
        {
            Execute("TRUNCATE \"Georeferencing\", \"PropertyForwarder\", \"PropertyForwarderFields\", \"Property\", \"Area\", \"Lot\", " +
                "\"DeviceModel\", \"Device\", \"Animal\", \"Trajectory\", \"Geolocation\", \"User\", \"UserProperty\", \"Notify\", " +
                "\"NotifyDevice\", \"UserNotify\", \"NotifyGateway\" RESTART IDENTITY CASCADE");
        }

        /// <summary>
        /// Runs one statement whose values are the positional parameters $1, $2...
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (var command = new NpgsqlCommand(sql, conn))
                {
                    foreach (object value in values)
                    {
                        command.Parameters.Add(new NpgsqlParameter() { Value = value });
                    }
                    return command.ExecuteScalar();
                }
            }
        }

        public static void Execute(string sql, params object[] values)
        {
            Scalar(sql, values);
        }

        /// <summary>
        /// The rows of a query that selects one text column.
        /// </summary>
        public static List<string> Rows(string sql)
        {
            return ((string[])Scalar("SELECT COALESCE(array_agg(r), '{}') FROM (" + sql + ") q(r)")).ToList();
        }
    }

    /// <summary>
    /// A property with one animal wearing the device Eui. Area "North" is the square (0,0)-(10,10),
    /// the property's polygon the square (0,0)-(100,100); the device model's GPS accuracy is 1 and
    /// the property's offset is -3 hours. User 1 (Ann) views and receives its alerts.
    /// </summary>
    public static class Farm
    {
        public const string Eui = "00112233445566AB";

        public static void Seed(bool alerts = true)
        {
            Database.Execute("INSERT INTO \"Georeferencing\" (\"Polygon\") VALUES ($1::polygon), ($2::polygon)",
                "((0,0),(0,10),(10,10),(10,0))", "((0,0),(0,100),(100,100),(100,0))");
            Database.Execute("INSERT INTO \"Area\" (\"Name\", \"GeoreferencingId\") VALUES ($1, 1)", "North");
            Database.Execute("INSERT INTO \"Lot\" (\"AreaId\") VALUES (1)");
            Database.Execute("INSERT INTO \"Property\" (\"Name\", \"OwnerName\", \"OffsetUTC\", \"GeoreferencingId\") VALUES ($1, $2, $3, 2)",
                "Farm", "Owner", (short)-3);
            Database.Execute("INSERT INTO \"DeviceModel\" (\"GPSAccuracy\") VALUES ($1)", 1.0);
            Database.Execute("INSERT INTO \"Device\" (\"Code\", \"DeviceModelId\", \"BatteryAlert\", \"AnimalOutAreaAlert\", " +
                "\"AnimalOutPropertyAlert\", \"AnomalyOnDeviceAlert\", \"DeviceResetAlert\", \"FallenDeviceAlert\", \"ReturnToActiveAlert\") " +
                "VALUES ($1, 1, $2, $2, $2, $2, $2, $2, $2)", Eui, alerts);
            Database.Execute("INSERT INTO \"Animal\" (\"Code\", \"Nickname\", \"Gender\", \"PropertyId\", \"LotId\", \"DeviceId\") " +
                "VALUES ($1, $2, $3, 1, 1, 1)", "A1", "Bessie", "Female");
            Database.Execute("INSERT INTO \"User\" (\"Name\", \"Email\", \"AcceptanceTerms\", \"ViewNotifies\", \"ReceiveEmailNotifies\") " +
                "VALUES ($1, $2, true, true, true)", "Ann", "ann@example.com");
            Database.Execute("INSERT INTO \"UserProperty\" VALUES (1, 1)");
        }
    }

    /// <summary>
    /// The "Uplinks" table on moto_server, emptied before each test.
    /// </summary>
    public static class Uplinks
    {
        private static readonly AmazonDynamoDBClient client = new AmazonDynamoDBClient();

        /// <summary>
        /// Puts one uplink of the device: the reading's fields and its device time, keyed by ts.
        /// </summary>
        public static void Put(long ts, string date, object fields, string eui = Farm.Eui)
        {
            JObject item = Item(date, fields, eui);
            item["ts"] = ts.ToString();
            client.PutItemAsync(new PutItemRequest() { TableName = "Uplinks", Item = Document.FromJson(item.ToString()).ToAttributeMap() }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// An uplink item without its key "ts": the reading's fields, the device and its time.
        /// </summary>
        public static JObject Item(string date, object fields, string eui)
        {
            JObject reported = JObject.FromObject(fields);
            reported["EUI"] = eui;
            reported["date"] = date;
            return new JObject() { ["EUI"] = eui, ["payload"] = new JObject() { ["state"] = new JObject() { ["reported"] = reported } } };
        }

        public static List<JObject> All()
        {
            return new DynamoRepository().GetAllDocs().Select(doc => JObject.Parse(doc.ToJson())).ToList();
        }

        /// <summary>
        /// The keys of the items marked read, in key order.
        /// </summary>
        public static List<string> Read()
        {
            return All().Where(item => (bool?)item["payload"]["state"]["reported"]["readed"] == true)
                .Select(item => (string)item["ts"]).OrderBy(ts => long.Parse(ts)).ToList();
        }

        public static void Clear()
        {
            foreach (JObject item in All())
            {
                new DynamoRepository().DeleteItemDocumentInDatabase((string)item["EUI"], (string)item["ts"]);
            }
        }
    }

    /// <summary>
    /// The service started as its own process, with its console output collected; it is stopped
    /// on dispose.
    /// </summary>
    public sealed class Service : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Service(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // In a culture that writes decimals with a comma, as a property's server may run.
            info.Environment["LC_ALL"] = "es_UY.UTF-8";
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CloudantService.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            process = new Process() { StartInfo = info };
            process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.Start();
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        public void WaitFor(string text, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Output.Contains(text) == false)
            {
                if (process.HasExited)
                {
                    // Waits for the rest of the output, which may come after the exit is seen.
                    process.WaitForExit();
                    Assert.True(Output.Contains(text), "No '" + text + "' in the output:\n" + Output);
                    return;
                }
                Assert.True(DateTime.Now < end, "No '" + text + "' in the output:\n" + Output);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Waits until the last of the cycle's size readings was handled (a skipped reading
        /// without coordinates logs no index).
        /// </summary>
        public void WaitForCycle(int size)
        {
            WaitFor("Index: " + (size - 1) + " Size: " + size);
        }

        public void Dispose()
        {
            if (process.HasExited == false)
            {
                process.Kill(true);
            }
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Waits up to 30 seconds until the condition holds, for what the test receivers keep of the
    /// service's posts and e-mails.
    /// </summary>
    public static class Eventually
    {
        public static void True(Func<bool> condition, string message)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (condition() == false)
            {
                Assert.True(DateTime.Now < end, message);
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A minimal SMTP receiver on port 25 of this machine, keeping each message's recipient and
    /// data.
    /// </summary>
    public sealed class MailReceiver : IDisposable
    {
        private readonly TcpListener listener = TcpListener.Create(25);
        public readonly List<(string To, string Data)> Messages = new List<(string, string)>();

        public MailReceiver()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream()))
                    using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        string to = null;
                        string line;
                        writer.WriteLine("220 localhost");
                        while ((line = reader.ReadLine()) != null && line.StartsWith("QUIT") == false)
                        {
                            if (line.StartsWith("RCPT TO:"))
                            {
                                to = line.Substring(8).Trim('<', '>', ' ');
                            }
                            if (line.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go on");
                                StringBuilder data = new StringBuilder();
                                while ((line = reader.ReadLine()) != ".")
                                {
                                    data.AppendLine(line);
                                }
                                lock (Messages) { Messages.Add((to, data.ToString())); }
                            }
                            writer.WriteLine("250 OK");
                        }
                        writer.WriteLine("221 bye");
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Receives the forwarded posts on a port of this machine, keeping each body and its
    /// Authorization header, answerAfter milliseconds after it came.
    /// </summary>
    public sealed class PostReceiver : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<(JObject Body, string Authorization)> Posts = new List<(JObject, string)>();
        public readonly string Url = "http://127.0.0.1:5055/";

        private readonly int answerAfter;

        public PostReceiver(int answerAfter = 0)
        {
            this.answerAfter = answerAfter;
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    Thread.Sleep(answerAfter);
                    lock (Posts) { Posts.Add((JObject.Parse(body), context.Request.Headers["Authorization"])); }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
