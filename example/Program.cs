// Does the host program's part: evaluates each NAME TYPE VALUE triple given as arguments, in order,
// keeping each result in Variables under its name; --db FILE first hands it a connection to that database.
using System;
using System.Collections;
using System.Data.OleDb;
using System.IO;
using CYREVO.Config;

static class Program
{
    static void Main(string[] args)
    {
        var variables = new Hashtable();
        var evaluator = new VariableEvaluator { Variables = variables };
        var log = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
        var first = 0;
        if (args.Length > 1 && args[0] == "--db")
        {
            evaluator.Connection = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + args[1]);
            evaluator.Connection.Open();
            first = 2;
        }
        for (var i = first; i + 2 < args.Length; i += 3)
        {
            var value = evaluator.Evaluate(args[i], args[i + 1], args[i + 2], log);
            variables[args[i]] = value;
            Console.WriteLine("{0} = {1} ({2})", args[i], value, value?.GetType());
        }
    }
}
