using System;
using System.Collections;
using System.Data.OleDb;
using System.IO;
using System.Text;
using CYREVO.Config;
using Xunit;

public class VariableEvaluatorTests
{
    readonly VariableEvaluator evaluator = new VariableEvaluator();

    (object Value, string Log) Evaluate(string name, string type, object value)
    {
        var stream = new MemoryStream();
        // The writer is never flushed or disposed, so AutoFlush is what gets each log line into
        // the stream before ToArray reads it.
        var result = evaluator.Evaluate(name, type, value, new StreamWriter(stream) { AutoFlush = true });
        // Trim removes the trailing newline, which is why an empty value is expected to log as "F
        // [TEXT] =" with no trailing space.
        return (result, Encoding.UTF8.GetString(stream.ToArray()).Trim());
    }

    [Fact]
    public void EvalSeesLocalsFieldsAndImportsAndLogsUnderTheAssignedName()
    {
        evaluator.Variables = new Hashtable { ["C"] = 42 };
        // The script sets VarName to 'B', and the log below expects B, so the name logged is the
        // one the script assigns. The result is "EVAL" + 42 + "y.txt": VarType, the Variables
        // entry and the System.IO Path class are all reachable as plain names.
        var (value, log) = Evaluate("A", "EVAL", "VarName = 'B'; VarType + Variables['C'] + Path.GetFileName('/x/y.txt')");
        Assert.Equal("EVAL42y.txt", value);
        Assert.Equal("B [EVAL] = EVAL42y.txt", log);
    }

    [Theory]
    [InlineData("TRUE", true)]
    [InlineData("1", true)]
    [InlineData("0", false)]
    public void BoolTakesTrueOrANumber(string text, bool expected)
    {
        var (value, log) = Evaluate("B", "BOOL", text);
        Assert.Equal(expected, value);
        // Booleans are expected in the log in lowercase, the way script conversion writes them.
        Assert.Equal("B [BOOL] = " + (expected ? "true" : "false"), log);
    }

    [Fact]
    public void IntTakesTheLeadingNumber()
    {
        // Only the leading digits count, so "42px" gives 42, as parseInt would.
        var (value, log) = Evaluate("C", "INT", "42px");
        Assert.Equal(42, value);
        Assert.Equal("C [INT] = 42", log);
    }

    [Fact]
    public void FloatParsesAFraction()
    {
        var (value, log) = Evaluate("D", "FLOAT", "2.5");
        Assert.Equal(2.5f, value);
        Assert.Equal("D [FLOAT] = 2.5", log);
    }

    [Fact]
    public void DateTimeParsesALocalTime()
    {
        var (value, log) = Evaluate("E", "DATETIME", "2024-03-05 10:20");
        Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 0), value);
        // DATETIME is logged under the DATE tag, and the expected text uses DateTime's own
        // ToString, so it follows the current culture.
        Assert.Equal("E [DATE] = " + value, log);
    }

    [Fact]
    public void AnyOtherTypeIsAString()
    {
        Assert.Equal(("hello", "F [STRING] = hello"), Evaluate("F", "STRING", "hello"));
        // DBNull for a type that is not specially handled gives an empty string and no error.
        Assert.Equal(("", "F [TEXT] ="), Evaluate("F", "TEXT", DBNull.Value));
    }

    public static TheoryData<string, object> Defaults => new TheoryData<string, object>
    {
        { "EVAL", DBNull.Value }, { "BOOL", false }, { "INT", 0 }, { "FLOAT", 0f }, { "DATE", new DateTime(0) }, { "DATABASE", DBNull.Value }
    };

    [Theory]
    [MemberData(nameof(Defaults))]
    public void NullValueLogsAnErrorAndGivesTheDefault(string type, object expected)
    {
        var (value, log) = Evaluate("N", type, DBNull.Value);
        Assert.Equal(expected, value);
        Assert.StartsWith("!ERROR: Failed to load value for \"N [" + type + "]\"", log);
    }

    [Fact]
    public void EvalThatDoesNotParseLogsAnError()
    {
        var (value, log) = Evaluate("A", "EVAL", "1 +* 2");
        Assert.Equal(DBNull.Value, value);
        // The log repeats the failing source, so the message shows which expression broke.
        Assert.StartsWith("!ERROR: Failed to load value for \"A [EVAL]\".  JScript eval(\"1 +* 2\") failed - ", log);
    }

    [Fact]
    public void DateThatIsNotADateLogsAnError()
    {
        var (value, log) = Evaluate("E", "DATE", "nonsense");
        Assert.Equal(new DateTime(0), value);
        Assert.StartsWith("!ERROR: Failed to load value for \"E [DATE]\".  Could not cast nonsense to DateTime", log);
    }

    static OleDbConnection Orders()
    {
        // Each call opens a connection on its own new temporary file path.
        var connection = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + Path.GetTempFileName());
        connection.Open();
        new OleDbCommand("CREATE TABLE orders(id INTEGER)", connection).ExecuteScalar();
        // The rows 1, 2 and 7 give MAX(id) = 7 and COUNT(*) = 3 in the test below.
        new OleDbCommand("INSERT INTO orders VALUES (1), (2), (7)", connection).ExecuteScalar();
        return connection;
    }

    [Theory]
    [InlineData("DATABASE", "SELECT MAX(id) FROM orders", 7L)]
    [InlineData("OLEDB", "SELECT COUNT(*) FROM orders", 3L)]
    public void DatabaseRunsAScalarQuery(string type, string sql, long expected)
    {
        evaluator.Connection = Orders();
        var (value, log) = Evaluate("H", type, sql);
        Assert.Equal(expected, value);
        // OLEDB is logged under the DATABASE tag too, so both types share one branch of the log.
        Assert.Equal("H [DATABASE] = " + expected, log);
    }

    [Theory]
    [InlineData(false, "Encountered database variable type when OleDb Connection was not initialized")]
    [InlineData(true, "no such column: nope")]
    public void DatabaseFailureLogsAnError(bool connected, string message)
    {
        // Leaving Connection unset in the false case is what makes the evaluator report the
        // uninitialized-connection message.
        if (connected)
            evaluator.Connection = Orders();
        var (value, log) = Evaluate("J", "DATABASE", "SELECT nope FROM orders");
        Assert.Equal(DBNull.Value, value);
        Assert.StartsWith("!ERROR: Failed to load value for \"J [DATABASE]\"", log);
        Assert.Contains(message, log);
    }
}
