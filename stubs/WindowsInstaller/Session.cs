// Stand-in for Windows Installer's DTF assembly (Microsoft.Deployment.WindowsInstaller), the host that
// calls the custom actions and can't run here: only the members that the custom actions call.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly IDictionary<string, string> properties;

        public Session(IDictionary<string, string> properties)
        {
            this.properties = properties;
        }

        public string this[string property]
        {
            get { return properties.TryGetValue(property, out var value) ? value : null; }
            set
            {
                properties[property] = value;
                Console.WriteLine("Property " + property + " = " + value);
            }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
