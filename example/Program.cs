// Sends the slips of a JSON file: dotnet run --project example -- example/input.json
using System;
using System.IO;
using HIS.ERXConnect;
using Newtonsoft.Json;

namespace Example
{
    /// <summary>
    /// Reads the input file, sends its slips, then prints accepted prescription codes before error
    /// texts.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is the JSON file's path, and the file's property names must match
            // DataInput's; running with no argument throws IndexOutOfRangeException.
            DataInput input = JsonConvert.DeserializeObject<DataInput>(File.ReadAllText(args[0]));
            DataResult result = new ERXConnectProcessor().SendPrescription(input);
            foreach (string code in result.SuccessCode)
            {
                Console.WriteLine(code);
            }
            foreach (string message in result.ErrorMessage)
            {
                Console.WriteLine(message);
            }
        }
    }
}
