// Example host standing in for Windows Installer, which runs the installers' custom actions: it loads
// a custom-action assembly, sets the properties given as NAME=value, runs the named [CustomAction]
// method and prints its result, the properties it leaves and the rows its views received.
// Usage: mono CustomActionHost.exe <custom-action assembly> <action> [NAME=value ...]
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActionHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CustomActionHost <custom-action assembly> <action> [NAME=value ...]");
                return 2;
            }
            var action = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == args[1] && m.IsDefined(typeof(CustomActionAttribute), false));
            if (action == null)
            {
                Console.Error.WriteLine("No custom action '" + args[1] + "' in " + args[0]);
                return 2;
            }
            var session = new Session();
            foreach (var arg in args.Skip(2))
            {
                int eq = arg.IndexOf('=');
                if (eq < 1)
                {
                    Console.Error.WriteLine("Not NAME=value: " + arg);
                    return 2;
                }
                session[arg.Substring(0, eq)] = arg.Substring(eq + 1);
            }

            var result = (ActionResult)action.Invoke(null, new object[] { session });

            Console.WriteLine("Result: " + result);
            foreach (var property in session.Properties)
                Console.WriteLine(property.Key + "=" + property.Value);
            foreach (var view in session.Database.Views)
            {
                Console.WriteLine("View: " + view.QueryString + " (" + view.Rows.Count + " rows)");
                foreach (var row in view.Rows)
                    Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(1, row.FieldCount).Select(row.GetString)));
            }
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
