/*
 * Turns a named raw value into a typed result chosen by a type tag: a JScript evaluation, a
 * boolean, an integer, a float, a date, an OleDb scalar query, or a plain string. The global scope
 * class imports several .NET namespaces and the CYREVO package into a script engine, so evaluated
 * expressions can reach those types. VariableEvaluator creates its own engine on first use and
 * pushes a stack frame that exposes the call's arguments as script locals. It then dispatches on
 * the tag and writes each result or error to the log writer passed in. The frame is popped even
 * when a branch throws, and conversion failures are logged rather than thrown.
 */
using System.Runtime.CompilerServices;
using Microsoft.JScript;

[CompilerGlobalScope]
public class GlobalScript : GlobalScope
{
    // Methods
    public GlobalScript(GlobalScope parent)
        : base(parent, parent.engine)
    {
    }

    /// <summary>
    /// Pushes this scope so the imports below land in it, then pops it; the push and pop must stay
    /// paired or later script objects would sit on the wrong scope. Always returns null.
    /// </summary>
    public object RegisterImports()
    {
        this.engine.PushScriptObject(this);
        Import.JScriptImport("System", this.engine);
        Import.JScriptImport("System.IO", this.engine);
        Import.JScriptImport("System.Web", this.engine);
        Import.JScriptImport("System.Data.OleDb", this.engine);
        Import.JScriptImport("System.Web.SessionState", this.engine);
        Import.JScriptImport("System.Reflection", this.engine);
        Import.JScriptImport("System.Runtime.InteropServices", this.engine);
        Package.JScriptPackage("CYREVO", this.engine);
        this.engine.PopScriptObject();
        return null;
    }
}

namespace CYREVO.Config
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Web;
    using System.Web.SessionState;
    using System.IO;
    using System.Reflection;
    using System.Data.OleDb;
    using Microsoft.JScript;
    using Microsoft.JScript.Vsa;
    using Convert = Microsoft.JScript.Convert;

    /// <summary>
    /// The engine field is not serialized, so a deserialized instance gets a fresh engine the first
    /// time GetEngine is called.
    /// </summary>
    [Serializable]
    public class VariableEvaluator : INeedEngine
    {
        // Fields
        public HttpApplication Global;
        public HttpApplicationState Application;
        public HttpSessionState Session;
        /// <summary>
        /// Starts as DBNull.Value rather than null.
        /// </summary>
        public object Variables;
        public OleDbConnection Connection;
        /// <summary>
        /// Replaced on every Evaluate call, so LogMessage always writes to the writer from the most
        /// recent call.
        /// </summary>
        private StreamWriter LogFile;
        [NonSerialized]
        private VsaEngine engine;

        // Methods
        public VariableEvaluator()
        {
            this.InitializeFields();
        }

        /// <summary>
        /// Resets every field to its empty state; Variables gets DBNull.Value instead of null.
        /// </summary>
        private void InitializeFields()
        {
            this.Global = null;
            this.Application = null;
            this.Session = null;
            this.Variables = DBNull.Value;
            this.Connection = null;
            this.LogFile = null;
        }

        /// <summary>
        /// Script locals are bound to slots 0 to 4 in argument order, followed by objVal; the slot
        /// indexes read and written in the EVAL branch depend on this order.
        /// </summary>
        [JSFunction(JSFunctionAttributeEnum.HasEngine)]
        public virtual object Evaluate(string VarName, string VarType, object VarValue, StreamWriter LogFile)
        {
            // EVAL and DATABASE leave this as DBNull on failure, while the other branches replace
            // it with their type's default.
            object objVal = DBNull.Value;

            // Expose the parameters to evaluated script expressions
            StackFrame.PushStackFrameForMethod(this, new JSLocalField[] {
                new JSLocalField("VarName", typeof(string).TypeHandle, 0), 
                new JSLocalField("VarType", typeof(string).TypeHandle, 1), 
                new JSLocalField("VarValue", typeof(object).TypeHandle, 2), 
                new JSLocalField("LogFile", typeof(StreamWriter).TypeHandle, 3), 
                new JSLocalField("objVal", typeof(object).TypeHandle, 4)
             }, ((INeedEngine)this).GetEngine());
            try
            {
                // Set LogFile to shared reference
                this.LogFile = LogFile;

                // Tag comparisons ignore case, so "eval" and "Eval" both match; a null or unknown
                // tag falls through to the string branch.
                if (string.Compare(VarType, "EVAL", true) == 0)
                {
                    try
                    {
                        // A DBNull value raises an exception that the catch below turns into a
                        // logged error.
                        if (Equality.JScriptEquals(VarValue, DBNull.Value))
                        {
                            throw new ArgumentNullException();
                        }

                        // Copies the current arguments into the frame slots so the evaluated
                        // script can read them as variables.
                        object[] localVars = ((StackFrame)((INeedEngine)this).GetEngine().ScriptObjectStackTop()).localVars;
                        localVars[0] = VarName;
                        localVars[1] = VarType;
                        localVars[2] = VarValue;
                        localVars[3] = LogFile;
                        localVars[4] = objVal;
                        // Runs the value as JScript source on this object's engine, with the
                        // pushed frame on top of the script stack.
                        object objValue = Eval.JScriptEvaluate(VarValue, ((INeedEngine)this).GetEngine());
                        // Reads the slots back, because the evaluated script may have assigned to
                        // VarName, VarType, VarValue or LogFile.
                        localVars = ((StackFrame)((INeedEngine)this).GetEngine().ScriptObjectStackTop()).localVars;
                        VarName = Convert.ToString(localVars[0], true);
                        VarType = Convert.ToString(localVars[1], true);
                        VarValue = localVars[2];
                        LogFile = (StreamWriter) localVars[3];
                        objVal = objValue;
                        this.LogMessage(VarName + " [EVAL] = " + Convert.ToString(objVal, true));
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("\r\n!ERROR: Failed to load value for \"" + VarName + " [EVAL]\".  JScript eval(\"" + Convert.ToString(VarValue, true) + "\") failed - " + ex.Message + "\r\n");
                    }
                }
                else if (string.Compare(VarType, "BOOL", true) == 0)
                {
                    bool blnVal = false;
                    try
                    {
                        if (Equality.JScriptEquals(VarValue, DBNull.Value))
                        {
                            throw new ArgumentNullException();
                        }

                        // Any casing of "true" gives true; otherwise the value goes through
                        // parseInt and Boolean, so "5" gives true while "0" and "false" give
                        // false, since parseInt("false") is NaN.
                        if (string.Compare(Convert.ToString(VarValue, true), "TRUE", true) == 0)
                        {
                            blnVal = true;
                        }
                        else
                        {
                            // An exception here leaves blnVal false, so the result on failure is
                            // false.
                            blnVal = GlobalObject.Boolean.Invoke(GlobalObject.parseInt(VarValue, Microsoft.JScript.Missing.Value));
                        }

                        this.LogMessage(VarName + " [BOOL] = " + (blnVal ? "true" : "false"));
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("\r\n!ERROR: Failed to load value for \"" + VarName + " [BOOL]\".  Could not cast " + Convert.ToString(VarValue, true) + " to Boolean - " + ex.Message + "\r\n");
                    }
                    objVal = blnVal;
                }
                else if (string.Compare(VarType, "INT", true) == 0)
                {
                    int intVal = 0;
                    try
                    {
                        if (Equality.JScriptEquals(VarValue, DBNull.Value))
                        {
                            throw new ArgumentNullException();
                        }

                        // parseInt reads leading digits, so "12abc" gives 12. The checked cast
                        // throws for NaN or for values outside Int32, such as "3000000000", and
                        // the result then stays 0.
                        intVal = checked((int) GlobalObject.parseInt(VarValue, Microsoft.JScript.Missing.Value));
                        this.LogMessage(VarName + " [INT] = " + intVal.ToString());
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("\r\n!ERROR: Failed to load value for \"" + VarName + " [INT]\".  Could not cast " + Convert.ToString(VarValue, true) + " to Int32 - " + ex.Message + "\r\n");
                    }
                    objVal = intVal;
                }
                else if (string.Compare(VarType, "FLOAT", true) == 0)
                {
                    float sngVal = 0;
                    try
                    {
                        if (Equality.JScriptEquals(VarValue, DBNull.Value))
                        {
                            throw new ArgumentNullException();
                        }

                        // parseFloat reads a leading number, so "2.5kg" gives 2.5; input with no
                        // leading number yields NaN without throwing.
                        sngVal = (float) GlobalObject.parseFloat(VarValue);
                        this.LogMessage(VarName + " [FLOAT] = " + Convert.ToString(sngVal));
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("\r\n!ERROR: Failed to load value for \"" + VarName + " [FLOAT]\".  Could not cast " + Convert.ToString(VarValue, true) + " to Single - " + ex.Message + "\r\n");
                    }
                    objVal = sngVal;
                }
                else if ((string.Compare(VarType, "DATE", true) == 0) || (string.Compare(VarType, "DATETIME", true) == 0))
                {
                    // DateTime.MinValue is the result when the value is DBNull or conversion
                    // fails.
                    DateTime dtmVal = DateTime.MinValue;
                    try
                    {
                        if (Equality.JScriptEquals(VarValue, DBNull.Value))
                        {
                            throw new ArgumentNullException();
                        }

                        // Builds a JScript Date from the value, then coerces it to a .NET
                        // DateTime.
                        dtmVal = (DateTime) Convert.Coerce2(GlobalObject.Date.CreateInstance(new object[] { VarValue }), TypeCode.DateTime, true);
                        this.LogMessage(VarName + " [DATE] = " + dtmVal.ToString());
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("\r\n!ERROR: Failed to load value for \"" + VarName + " [" + VarType + "]\".  Could not cast " + Convert.ToString(VarValue, true) + " to DateTime - " + ex.Message + "\r\n");
                    }
                    objVal = dtmVal;
                }
                else if ((string.Compare(VarType, "DATABASE", true) == 0) || (string.Compare(VarType, "OLEDB", true) == 0))
                {
                    try
                    {
                        if (Equality.JScriptEquals(VarValue, DBNull.Value))
                        {
                            throw new ArgumentNullException();
                        }

                        // Gives its own message when no connection has been assigned.
                        if (Equality.JScriptEquals(this.Connection, DBNull.Value))
                        {
                            throw new ArgumentNullException("Encountered database variable type when OleDb Connection was not initialized");
                        }

                        // The command is disposed after the query, but the connection is neither
                        // opened nor closed here, so the caller owns its state.
                        using (OleDbCommand cmd = new OleDbCommand(Convert.ToString(VarValue, true), this.Connection))
                        {
                            // ExecuteScalar returns the first column of the first row.
                            objVal = cmd.ExecuteScalar();
                        }
                        // The log line uses the fixed label DATABASE even when the tag was OLEDB.
                        this.LogMessage(VarName + " [DATABASE] = " + Convert.ToString(objVal, true));
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("\r\n!ERROR: Failed to load value for \"" + VarName + " [" + VarType + "]\".  Failed to evaluate database scalar expression \"" + Convert.ToString(VarValue, true) + "\" - " + ex.Message + "\r\n");
                    }
                }
                else
                {
                    string strVal = "";
                    try
                    {
                        // Unlike the typed branches, DBNull is not an error here; it becomes an
                        // empty string.
                        if (Equality.JScriptEquals(VarValue, DBNull.Value))
                        {
                            strVal = "";
                        }
                        else
                        {
                            // Uses JScript's String conversion, so numbers and dates take their
                            // script text form.
                            strVal = GlobalObject.String.Invoke(VarValue);
                        }

                        this.LogMessage(VarName + " [" + VarType + "] = " + strVal);
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("\r\n!ERROR: Failed to load value for \"" + VarName + " [" + VarType + "]\".  Could not cast " + Convert.ToString(VarValue, true) + " to String - " + ex.Message + "\r\n");
                    }
                    objVal = strVal;
                }
            }
            finally
            {
                ((INeedEngine)this).GetEngine().PopScriptObject();
            }
            // Errors inside branches are caught, so this returns a typed default or DBNull rather
            // than throwing.
            return objVal;
        }

        private void LogMessage(string Message)
        {
            try
            {
                // A missing writer converts to false and skips the write.
                if (Convert.ToBoolean(this.LogFile, true))
                {
                    // Write failures are swallowed so that logging never interrupts evaluation.
                    this.LogFile.WriteLine(Message);
                }
            }
            catch (Exception)
            {
            }
        }

        VsaEngine INeedEngine.GetEngine()
        {
            // The engine is created on first request and reused after that.
            if (this.engine == null)
            {
                this.engine = VsaEngine.CreateEngineWithType(typeof(VariableEvaluator).TypeHandle);
            }
            return this.engine;
        }

        /// <summary>
        /// Lets a host supply a shared engine in place of the one made on first use.
        /// </summary>
        void INeedEngine.SetEngine(VsaEngine engine)
        {
            this.engine = engine;
        }
    }
}
