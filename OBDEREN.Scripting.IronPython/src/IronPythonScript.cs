/*
 * Hosts an IronPython engine for the application. The constructor builds one engine and one shared
 * scope. RunScript runs code or a file in that scope, so names defined by earlier scripts, or set
 * through SetVariable and SetVariables, stay visible to later runs and to GetVariable. Script
 * output is sent back through this publisher. LoadPlugins runs each .py file in a plugins folder
 * in its own fresh scope and publishes syntax errors as messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

using Microsoft.Scripting;
using OBDEREN.Observables.Messaging;
using OBDEREN.Observables.Background;

using IronPython;
using IronPython.Hosting;
using IronPython.Runtime;
using IronPython.Compiler;

using Microsoft.Scripting.Hosting;

using OBDEREN.Common.Utils;

namespace OBDEREN.Scripting.IronPython
{
    public class IronPythonScript : MessagePublisher, IScripting
    {
        private Microsoft.Scripting.Hosting.ScriptRuntime m_runtime = null;
        private Microsoft.Scripting.Hosting.ScriptEngine m_engine = null;
        /// <summary>
        /// RunScript and the variable methods all share this one scope; plugins never use it.
        /// </summary>
        private Microsoft.Scripting.Hosting.ScriptScope m_scope = null;

        private const string _language = "IronPython";
        public string Language => _language;

        public IronPythonScript() : base()
        {
            // Python 3: "/" is true division in scripts, so 7 / 2 gives 3.5.
            Dictionary<string, object> options = new Dictionary<string, object>
            {
            };

            m_engine = Python.CreateEngine(options);
            m_scope = m_engine.CreateScope();

            m_runtime = m_engine.Runtime;

            // Lets scripts import types from the core library and from the assembly that holds
            // Uri.
            m_runtime.LoadAssembly(typeof(string).Assembly);
            m_runtime.LoadAssembly(typeof(Uri).Assembly);

            // Routes script print and error output to this object, which is itself the writer, so
            // script output reaches the host instead of the console. Python 3 print writes the
            // stream, so the stream forwards to the writer too.
            m_runtime.IO.SetOutput(new WriterStream(this), this);
            m_runtime.IO.SetErrorOutput(new WriterStream(this), this);
        }

        public ICollection<string> GetSearchPaths()
        {
            return m_engine.GetSearchPaths();
        }

        public void SetSearchPaths(ICollection<string> paths)
        {
           m_engine.SetSearchPaths(paths);
        }

        public object RunScript(string code, bool codeFromFile)
        {
            try
            {
                // When codeFromFile is true, code is a file path rather than source text;
                // AutoDetect accepts a string that is either an expression or statements.
                ScriptSource source = (codeFromFile ? m_engine.CreateScriptSourceFromFile(code) : m_engine.CreateScriptSourceFromString(code, SourceCodeKind.AutoDetect));

                object result = source.Execute(m_scope);

                return result;
            }
            catch (Exception e)
            {
                ExceptionOperations eo = m_engine.GetService<ExceptionOperations>();

                // The new exception's message is the Python-formatted error text, so callers see
                // the script's traceback; the original exception is not attached as its inner
                // exception.
                string error = eo.FormatException(e);
                throw new Exception(error);
            }
        }

        public void SetVariables(IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> variables)
        {
            if(variables == null)
                return;

            foreach(var kvp in variables)
            {
                // Binds each container's Tag, not the container itself; a repeated key overwrites
                // the earlier binding.
                m_scope.SetVariable(kvp.Key, kvp.Value.Tag);
            }
        }

        public object GetVariable(string name)
        {
            return m_scope.GetVariable(name);
        }

        public void SetVariable(string name, object obj)
        {
            m_scope.SetVariable(name, obj);
        }

        public void LoadAssembly(Assembly assembly)
        {
            m_runtime.LoadAssembly(assembly);
        }

        public void LoadPlugins(string rootDir)
        {
            // Scans only files directly inside rootDir/plugins, not its subfolders; the extension
            // check below ignores case.
            foreach (string file in Directory.GetFiles(Path.Combine(rootDir, "plugins")))
            {
                if (file.ToLower().EndsWith(".py"))
                    CreatePlugin(file);
            }
        }

        public void CreatePlugin(string path)
        {
            try
            {
                ScriptSource source = m_engine.CreateScriptSourceFromFile(path);
                CompiledCode code = source.Compile();
                // A new scope per plugin keeps its names out of the shared scope that RunScript
                // uses.
                ScriptScope scope = m_engine.CreateScope();

                code.Execute(scope);
            }
            catch (SyntaxErrorException e)
            {
                ExceptionOperations exceptionOperations = m_engine.GetService<ExceptionOperations>();

                string bugs = exceptionOperations.FormatException(e);
                string msg = string.Format("Syntax error in \"{0}\"", Path.GetFileName(path));

                PublishMessage(MsgType.Error, msg);
            };
        }
    }
}
