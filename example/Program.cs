/*
 * Runs one custom action by name from the command line. The first argument names the CustomActions
 * method, and every later name=value argument becomes a Session property. The process prints the
 * action's result and exits 0, or prints the error and exits 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace TestCustomInstallerAction
{
    static class Program
    {
        static int Main(string[] args)
        {
            var properties = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                // The limit of 2 keeps any later equals signs in the value, so "A=b=c" sets A to
                // "b=c". A repeated name keeps its last value.
                var property = args[i].Split('=', 2);
                properties[property[0]] = property[1];
            }

            var action = typeof(CustomActions).GetMethod(args[0]);
            if (action == null || !action.IsDefined(typeof(CustomActionAttribute)))
            {
                Console.Error.WriteLine("No custom action named " + args[0]);
                return 1;
            }

            try
            {
                Console.WriteLine(action.Invoke(null, new object[] { new Session(properties) }));
                return 0;
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
                return 1;
            }
        }
    }
}
