using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The plug-in keeps its state in static fields and the registry, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALLADEX.Tests
{
    /// <summary>
    /// The server object handed to doReference; the plug-in calls setVariable on it by name.
    /// </summary>
    public class fake_server
    {
        public Dictionary<string, string> variables = new Dictionary<string, string>();

        public string setVariable(string name, string value)
        {
            lock (variables)
            {
                variables[name] = value;
            }
            return value;
        }

        public string Get(string name)
        {
            lock (variables)
            {
                string value;
                return variables.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    static class store
    {
        public const string Key = @"SOFTWARE\Cinemar\RALLADEX";

        /// <summary>
        /// Drops what an earlier run left under the plug-in's key.
        /// </summary>
        public static RegistryKey Clear()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            return Registry.LocalMachine.CreateSubKey(Key);
        }

        public static object Get(string name, string subkey = "")
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Key + subkey);
            return (key == null) ? null : key.GetValue(name);
        }

        public static void Until(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }

    /// <summary>
    /// Runs a class's tests in the order of their names.
    /// </summary>
    public class by_name : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
