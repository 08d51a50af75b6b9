/*
 * Declares contracts for objects that expose an untyped action, objects that hand out a function
 * to run later, and a scripting host. The host runs code, exchanges named variables, loads
 * assemblies and manages search paths, and also publishes messages.
 */
using System.Collections.Generic;
using System.Reactive.Linq;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Observables.Background
{
    

    public interface IExecute
    {
        /// <summary>
        /// The argument is untyped. Its meaning is left to the implementation.
        /// </summary>
        System.Action<object> Action { get; }
    }


    public interface IGetAction
    {
        /// <summary>
        /// Returns the function instead of invoking it, so the caller chooses when to run it and
        /// with what argument.
        /// </summary>
        System.Func<object, object> GetAction();
    }

    public interface IScripting : IMessagePublisher
    {
        object RunScript(string code, bool codeFromFile);
        void SetVariable(string name, object obj);
        void SetVariables(IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> variables);
        object GetVariable(string name);
        void LoadAssembly(System.Reflection.Assembly assembly);
        string Language { get; }
        void SetSearchPaths(ICollection<string> paths);
        ICollection<string> GetSearchPaths();
    }
}
