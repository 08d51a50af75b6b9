/*
 * Declares a shared vendor constant and delegate types whose leading parameters are passed by ref,
 * so a callback can change the caller's variables in place.
 */
using System;

namespace OBDEREN.Common.Utils
{

    public static class VisaConfig
    {
        public const string VisaVendor = "Keysight";
    }
}

namespace OBDEREN.Common.Utils
{
    public delegate void ActionRef<T>(ref T arg);

    public delegate void ActionRef<T0, T1>(ref T0 arg0, ref T1 arg1);

    /// <summary>
    /// The digit counts the leading parameters passed by ref; the rest are plain inputs.
    /// </summary>
    public delegate TResult Func1Ref<T1, in T2, out TResult>(ref T1 arg1, T2 arg2);

    public delegate TResult Func1Ref<T1, in T2, in T3, out TResult>(ref T1 arg1, T2 arg2, T3 arg3);

    public delegate TResult Func2Ref<T1, T2, in T3, out TResult>(ref T1 arg1, ref T2 arg2, T3 arg3);

    public delegate TResult FuncRef<T1, out TResult>(ref T1 arg1);

    public delegate TResult FuncRef<T1, T2, out TResult>(ref T1 arg1, ref T2 arg2);

    public delegate object InvokeDelegate(Delegate method);

    public delegate bool InvokeRequiredDelegate();
}
