using System;
using System.Reflection;
using IExecutantLib;

namespace RunExecutor
{
    /// <summary>
    /// The host's part: loads each plug-in DLL named on the command line and runs every type in it
    /// that carries [IxdatiaExecutor] and implements IExecutor.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            foreach (string path in args)
            {
                Assembly assembly = Assembly.LoadFrom(path);
                foreach (Type type in assembly.GetTypes())
                {
                    IxdatiaExecutorAttribute tag = (IxdatiaExecutorAttribute)Attribute.GetCustomAttribute(type, typeof(IxdatiaExecutorAttribute));
                    if (tag == null || !typeof(IExecutor).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    Console.WriteLine("{0} {1} {2}", tag.Name, tag.Guid, tag.Description);
                    ((IExecutor)Activator.CreateInstance(type)).Execute();
                }
            }
        }
    }
}
