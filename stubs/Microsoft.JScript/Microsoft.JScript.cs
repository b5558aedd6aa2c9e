// Stand-in for the JScript .NET runtime (Microsoft.JScript), which Mono does not ship:
// only the members that src calls, handing the script work on to the Jint package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Runtime.Interop;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript
{
    public interface INeedEngine
    {
        VsaEngine GetEngine();
        void SetEngine(VsaEngine engine);
    }

    public enum JSFunctionAttributeEnum { HasEngine }

    [AttributeUsage(AttributeTargets.Method)]
    public class JSFunctionAttribute : Attribute
    {
        /// <summary>
        /// The value is dropped in this stub, while the library's attribute keeps it and returns it
        /// from GetAttributeValue.
        /// </summary>
        public JSFunctionAttribute(JSFunctionAttributeEnum value) { }
    }

    public sealed class Missing
    {
        public static readonly Missing Value = new Missing();
    }

    public abstract class ScriptObject
    {
        public VsaEngine engine;
    }

    public class GlobalScope : ScriptObject
    {
        /// <summary>
        /// The parent argument is ignored here, so no scope chain is built, unlike the library's
        /// GlobalScope, which takes it as its parent scope.
        /// </summary>
        public GlobalScope(GlobalScope parent, VsaEngine engine)
        {
            this.engine = engine;
        }
    }

    public class JSLocalField
    {
        internal readonly string Name;
        internal readonly int Slot;

        /// <summary>
        /// The type handle is ignored in this stub, whereas the library's field records it as the
        /// field's type.
        /// </summary>
        public JSLocalField(string name, RuntimeTypeHandle type, int slotNumber)
        {
            Name = name;
            Slot = slotNumber;
        }
    }

    public class StackFrame : ScriptObject
    {
        public object[] localVars;
        internal object thisObj;
        internal JSLocalField[] fields;

        public static void PushStackFrameForMethod(object thisObj, JSLocalField[] fields, VsaEngine engine)
        {
            engine.PushScriptObject(new StackFrame { engine = engine, thisObj = thisObj, fields = fields, localVars = new object[fields.Length] });
        }
    }

    public static class Package
    {
        // Names the package's root, through which its namespaces are reached qualified.
        public static void JScriptPackage(string rootName, VsaEngine engine)
        {
            var root = rootName.Split('.')[0];
            if (!engine.Js.Global.HasProperty(root))
                engine.Js.SetValue(root, new NamespaceReference(engine.Js, root));
        }
    }

    public static class Import
    {
        public static void JScriptImport(string name, VsaEngine engine)
        {
            Package.JScriptPackage(name, engine);
            foreach (var type in engine.Types[name])
                if (!engine.Js.Global.HasProperty(type.Name))
                    engine.Js.SetValue(type.Name, type);
        }
    }

    public static class Eval
    {
        // Runs in the top frame: its locals as variables, its object as this and as the scope of plain names.
        public static object JScriptEvaluate(object source, VsaEngine engine)
        {
            if (!(source is string code))
                return source;
            var frame = (StackFrame)engine.ScriptObjectStackTop();
            foreach (var field in frame.fields)
                engine.Js.SetValue(field.Name, Convert.ToJs(frame.localVars[field.Slot], engine.Js));
            var result = engine.Js.Invoke(engine.Evaluator, frame.thisObj, new object[] { code });
            foreach (var field in frame.fields)
                frame.localVars[field.Slot] = Convert.ToClr(engine.Js.GetValue(field.Name));
            return Convert.ToClr(result);
        }
    }

    public static class Equality
    {
        static readonly JsValue looselyEqual = Convert.Js.Evaluate("(function (a, b) { return a == b; })");

        public static bool JScriptEquals(object v1, object v2)
        {
            return Convert.Js.Invoke(looselyEqual, Convert.ToJs(v1), Convert.ToJs(v2)).AsBoolean();
        }
    }

    public static class Convert
    {
        internal static readonly Engine Js = new Engine();

        internal static JsValue ToJs(object value, Engine js = null)
        {
            return value is DateObject date ? date.Value : value is Missing ? JsValue.Undefined : JsValue.FromObject(js ?? Js, value);
        }

        internal static object ToClr(JsValue value)
        {
            var result = value.ToObject();
            return result is DateTime time ? time.ToLocalTime() : result;
        }

        public static string ToString(object value, bool explicitOK)
        {
            return TypeConverter.ToString(ToJs(value));
        }

        public static string ToString(double d)
        {
            return TypeConverter.ToString(d);
        }

        public static bool ToBoolean(object value, bool explicitConversion)
        {
            return TypeConverter.ToBoolean(ToJs(value));
        }

        public static object Coerce2(object value, TypeCode target, bool truncationPermitted)
        {
            var js = ToJs(value);
            if (double.IsNaN(TypeConverter.ToNumber(js)))
                throw new InvalidCastException(TypeConverter.ToString(js));
            return System.Convert.ChangeType(ToClr(js), target);
        }
    }

    public sealed class DateObject
    {
        internal readonly JsValue Value;

        internal DateObject(JsValue value)
        {
            Value = value;
        }
    }

    public sealed class BooleanConstructor
    {
        public bool Invoke(object arg)
        {
            return Convert.ToBoolean(arg, true);
        }
    }

    public sealed class StringConstructor
    {
        public string Invoke(object arg)
        {
            return Convert.ToString(arg, true);
        }
    }

    public sealed class DateConstructor
    {
        public DateObject CreateInstance(params object[] args)
        {
            return new DateObject(Convert.Js.Construct("Date", args.Select(a => Convert.ToJs(a)).ToArray()));
        }
    }

    public static class GlobalObject
    {
        public static BooleanConstructor Boolean { get; } = new BooleanConstructor();
        public static StringConstructor String { get; } = new StringConstructor();
        public static DateConstructor Date { get; } = new DateConstructor();

        public static double parseInt(object @string, object radix)
        {
            return Convert.Js.Invoke("parseInt", Convert.ToJs(@string), Convert.ToJs(radix)).AsNumber();
        }

        public static double parseFloat(object @string)
        {
            return Convert.Js.Invoke("parseFloat", Convert.ToJs(@string)).AsNumber();
        }
    }
}

namespace Microsoft.JScript.Vsa
{
    public class VsaEngine
    {
        internal readonly ILookup<string, Type> Types;
        internal readonly Engine Js;
        internal readonly JsValue Evaluator;
        readonly Stack<ScriptObject> scopes = new Stack<ScriptObject>();

        VsaEngine(Assembly[] assemblies)
        {
            Types = assemblies.SelectMany(a => a.GetExportedTypes()).Where(t => !t.IsNested).ToLookup(t => t.Namespace);
            Js = new Engine(options => { options.AllowClr(assemblies); options.Interop.AllowSystemReflection = true; });
            Evaluator = Js.Evaluate("(function () { with (this) return eval(arguments[0]); })");
        }

        // An engine for the type's assembly and its references, started by the assembly's global scope class.
        public static VsaEngine CreateEngineWithType(RuntimeTypeHandle handle)
        {
            var assembly = Type.GetTypeFromHandle(handle).Assembly;
            var engine = new VsaEngine(assembly.GetReferencedAssemblies().Select(Assembly.Load).Prepend(assembly).ToArray());
            var global = assembly.GetTypes().First(t => t.IsDefined(typeof(CompilerGlobalScopeAttribute), false));
            global.GetMethod("RegisterImports").Invoke(Activator.CreateInstance(global, new GlobalScope(null, engine)), null);
            return engine;
        }

        public void PushScriptObject(ScriptObject obj)
        {
            scopes.Push(obj);
        }

        public ScriptObject PopScriptObject()
        {
            return scopes.Pop();
        }

        public ScriptObject ScriptObjectStackTop()
        {
            return scopes.Peek();
        }
    }
}
