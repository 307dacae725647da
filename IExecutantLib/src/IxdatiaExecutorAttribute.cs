/*
 * Defines an attribute that holds a name, a description and a guid as plain settable strings, with
 * no validation.
 */
using System;

namespace IExecutantLib
{
    /// <summary>
    /// Allowed once per method, class, property or interface, and not inherited by derived types or
    /// overrides.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    public class IxdatiaExecutorAttribute : Attribute
    {
        private string _name;
        private string _des;
        private string _guid;
        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }
        public string Description
        {
            get { return _des; }
            set { _des = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
