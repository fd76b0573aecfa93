// Stand-in for Windows Installer as the host of custom actions:
// CustomActionHost.exe <assembly.dll> <ActionName> [NAME=VALUE ...]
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
                Console.WriteLine("usage: CustomActionHost.exe <assembly.dll> <ActionName> [NAME=VALUE ...]");
                return 1603;
            }
            MethodInfo action = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(method => method.Name == args[1] && method.IsDefined(typeof(CustomActionAttribute), false));
            if (action == null)
            {
                Console.WriteLine("No custom action {0} in {1}", args[1], args[0]);
                return 1603;
            }

            // The session here holds only the NAME=VALUE pairs given on the command line, unlike
            // Windows Installer, whose session also carries the properties the installer itself
            // sets.
            Session session = new Session();
            foreach (string property in args.Skip(2))
            {
                int equals = property.IndexOf('=');
                session[property.Substring(0, equals)] = property.Substring(equals + 1);
            }

            ActionResult result;
            try
            {
                result = (ActionResult)action.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException err)
            {
                // An exception that leaves a custom action fails it, as in Windows Installer.
                Console.WriteLine(err.InnerException);
                result = ActionResult.Failure;
            }

            Console.WriteLine("ActionResult: {0}", result);
            foreach (var property in session.Properties)
                Console.WriteLine("Property {0} = {1}", property.Key, property.Value);
            foreach (var table in session.Database.Tables)
                foreach (Record row in table.Value)
                    Console.WriteLine("Row {0}: {1}", table.Key, row);
            return result == ActionResult.Success ? 0 : result == ActionResult.UserExit ? 1602 : 1603;
        }
    }
}
