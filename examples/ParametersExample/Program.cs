using System;
using System.Collections;
using ParametersControl;

namespace ParametersExample
{
    /// <summary>
    /// Saves the key=value pairs of the command line into section "Example" of example.xml,
    /// loads them back, prints them and whether they compare equal to what was saved.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            IDictionary saved = new Hashtable();
            foreach (string arg in args)
            {
                string[] pair = arg.Split(new[] { '=' }, 2);
                saved[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            DictionaryFactory.Save(saved, "example.xml", "Example");
            IDictionary loaded = DictionaryFactory.Load("example.xml", "Example");

            foreach (DictionaryEntry entry in loaded)
            {
                Console.WriteLine(entry.Key + "=" + entry.Value);
            }
            Console.WriteLine("Equal: " + DictionaryFactory.Compare(saved, loaded));
        }
    }
}
