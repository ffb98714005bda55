/*
 * Compiles a caller-supplied C# method body into an in-memory assembly, runs it and returns its
 * result. Execute wraps the content in a namespace and class named uniquely for each call, inside
 * an object Exec() method. It compiles this with CSharpCodeProvider against a fixed list of
 * references, then creates the class by name and calls Exec through reflection. Compiler messages
 * are joined into one exception.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text;
using Microsoft.CSharp;

namespace ObdeNix.Common.Helpers
{
    public class CSharpScriptExecuteHelper
    {
        public object Execute(string content)
        {
            // Removing the dashes makes the GUID usable in identifiers, so each call gets its own
            // namespace and class name.
            string guidCode = Guid.NewGuid().ToString().Replace("-", "");
            string scriptName = "script_" + guidCode;

            StringBuilder code = new StringBuilder(@"
                using System;
                using System.Text;
                using System.IO;
                using System.Diagnostics;
                using Newtonsoft.Json;
        ");
            code.Append("namespace ScriptExec_" + guidCode + "{\n");
            code.Append("public class " + scriptName + "{\n");

            code.Append("public object Exec() {\n");
            // The content becomes the whole method body as written, so it must return an object on
            // every path to compile.
            code.Append(content);
            code.Append("\n}\n");

            code.Append("}\n");
            code.Append("}\n");

            CSharpCodeProvider c = new CSharpCodeProvider(new Dictionary<string, string>()
                {{"CompilerVersion", "v4.0"}});
            CompilerParameters cp = new CompilerParameters();
            cp.ReferencedAssemblies.Add("system.dll");
            cp.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
            cp.ReferencedAssemblies.Add("System.Core.dll");
            cp.ReferencedAssemblies.Add("system.threading.dll");
            cp.ReferencedAssemblies.Add("Newtonsoft.Json.dll");
            cp.CompilerOptions = "/t:library";
            cp.GenerateInMemory = true;
            CompilerResults cr = c.CompileAssemblyFromSource(cp, new[] {code.ToString()});
            if (cr.Errors.Count > 0)
            {
                var errorMsg = string.Format("ERROR: ");
                for (int i = 0; i < cr.Errors.Count; i++)
                {
                    errorMsg += cr.Errors[i].ErrorText + "\n";
                }

                throw new Exception(errorMsg);
            }
            else
            {
                // This full name must match the namespace and class text built above.
                Object ob = cr.CompiledAssembly.CreateInstance("ScriptExec_" + guidCode + "." + scriptName);
                var res = ob.GetType().GetMethod("Exec").Invoke(ob, new object[] { });
                return res;
            }
        }
    }
}
