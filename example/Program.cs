/*
 * Connects to a report server, taking each missing argument from a client built with defaults,
 * then calls each client job once and prints every result. The calls run in order and rely on
 * earlier answers. The first file system's root gives the tree, which also yields the data source
 * to generate. That root's report list gives the report to render and the one to trigger.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

using com.fenmevo.ers2.client;
using com.fenmevo.net;

namespace example
{
    /// <summary>
    /// Runs each job of ERSClient once against a report server.
    /// Arguments: [host] [port] [user] [password].
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            ERSClient defaults = new ERSClient();
            // A port that is not a number makes int.Parse throw FormatException.
            ERSClient client = new ERSClient(args.Length > 0 ? args[0] : defaults.GetHost(), args.Length > 1 ? int.Parse(args[1]) : defaults.GetPort(),
                args.Length > 2 ? args[2] : defaults.GetUserName(), args.Length > 3 ? args[3] : defaults.GetPassword());

            string[] fileSystems = client.GetFileSystems();
            Console.WriteLine("File systems: " + string.Join(", ", fileSystems));
            BasicFileObject root = client.GetFileSystem(fileSystems[0]).GetRoot();
            // Null when the tree holds no data source, but the GenerateData call below needs one.
            BasicFileObject data = PrintTree(root, 0);

            string[] reports = client.GetReports(root.GetPath());
            Console.WriteLine("Files: " + string.Join(", ", client.GetFiles(root.GetPath())));
            Console.WriteLine("Reports: " + string.Join(", ", reports));

            // Needs at least two reports: the first is rendered here and the second is triggered
            // at the end.
            string report = root.GetPath() + "/" + reports[0];
            Parameter[] parameters = client.GetParameters(report);
            foreach (Parameter p in parameters)
                Console.WriteLine("Parameter " + p.GetName() + " (" + p.GetParamType() + ") default " + p.GetDefaultValue());

            Hashtable properties = new Hashtable();
            // Needs at least one parameter, and only the first is given a value.
            properties[parameters[0].GetName()] = "Example Corp";
            MemoryStream stream = new MemoryStream();
            JobInfo job = client.RenderReport(report, "text/plain", stream, properties, null);
            Console.WriteLine(Encoding.UTF8.GetString(stream.ToArray()));
            Console.WriteLine(job);

            stream = new MemoryStream();
            job = client.GenerateData(data.GetPath(), stream, null);
            Console.WriteLine(Encoding.UTF8.GetString(stream.ToArray()));
            Console.WriteLine(job);

            Console.WriteLine(client.TriggerJob(root.GetPath() + "/" + reports[1], null));
        }

        /// <summary>
        /// Prints the tree indented by depth and returns the first data source in it.
        /// </summary>
        private static BasicFileObject PrintTree(BasicFileObject fo, int depth)
        {
            // Two spaces of indent per level, so a node at depth 2 starts at column 4.
            Console.WriteLine(new string(' ', 2 * depth) + fo.GetName() + "  " + fo.GetPath());
            BasicFileObject data = fo.IsData() ? fo : null;
            foreach (BasicFileObject child in fo.GetChildren())
            {
                BasicFileObject found = PrintTree(child, depth + 1);
                // Only the first data source in pre-order is kept, but every child is still
                // visited so the whole tree prints.
                if (data == null) data = found;
            }
            return data;
        }
    }
}
