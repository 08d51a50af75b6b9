/*
 * Runs text commands against registered objects by reflection. EnqueueFromStream takes the next
 * command from a CommandReader and either hands script code to Expr or turns the command into a
 * key/value dictionary that ExecuteMethod runs; a ReturnLate command is split into a Cmd_ call
 * made now and a Ret_ call queued in _returnLateQueue. ExecuteMethod matches the dictionary
 * against _execObjects, then reads or sets a property or field, or builds method arguments and
 * special settings (return check, sleeps, tolerances, timeout) and invokes the method, polling
 * until ProcessResults accepts the result when asked to. Nested dictionaries are run by recursive
 * ExecuteMethod calls, and their checkPassed values are ANDed in. Each invocation's value lands in
 * LastReturn, each command's check result is ANDed into _tbResultAnding, and the RandomSleep
 * overloads supply the delays between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using OBDEREN.Common.MethodParse;
using static OBDEREN.Common.MethodParse.MethodProcessing;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.Observables.Background
{
    public partial class QueuedBackgroundWorker : BackgroundWorker, IMessagePublisher
    {
        // An argument of [string] will override the type.ToString() method to allow for the
        // creation of strings that are not quoted.
        public string GetResultString(object result, bool addNewLines = false)
        {
            if (result == null)
            {
                return "null";
            }

            // Strings come back unquoted, and this test must run before the IEnumerable test
            // below, because a string is also IEnumerable and would otherwise be formatted as a
            // sequence of characters.
            if (result is string)
            {
                return (string)result;
            }

            var list = result as IEnumerable;

            // Collections are rendered by EnumerableToString, capped at _reportStringCharLimit
            // characters; anything else uses its own ToString.
            return list != null ? list.EnumerableToString(null, _reportStringCharLimit, addNewLines) : result.ToString();
        }

        /// <summary>
        /// Returns the member value or method result. checkPassed reports whether every return
        /// comparison, nested ones included, matched. bError reports whether the script should
        /// stop. Most failures publish an error and set both outs before returning.
        /// </summary>
        private object ExecuteMethod(Dictionary<string, object> method, 
                                     out bool checkPassed, 
                                     out bool bError)
        {
            // TryGetMemberInfo fills this with the target instance in Tag and two optional
            // delegates. When Obj0 exists and returns true, calls and sets go through Obj1 instead
            // of being done directly.
            ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate> execObject;

            #region Sanity Checks
            if (method == null)
            {
                _messagePublisher.PublishMessage(MsgType.Error, "Method not found or parameter name missing");
                checkPassed = false;
                bError = true;
                return false;
            }

            // From here on checkPassed only gets narrower: nested calls AND into it, and failures
            // set it false.
            checkPassed = true;

            var memberInfo = MethodProcessing.TryGetMemberInfo(_execObjects, method, out execObject);

            if (memberInfo == null)
            {
                _messagePublisher.PublishMessage(MsgType.Error, "Member (" + method.DicToString() + ") couldn't be matched.");
                bError = true;
                checkPassed = false;
                return null;
            }

            // A null here means the matched member is not a method, so the property/field branch
            // below handles it.
            var methodInfo = memberInfo as MethodInfo;
            #endregion

            // ReSharper disable once AssignNullToNotNullAttribute
            if (methodInfo == null)
            {
                // It's a property or field
                object parsedParam = null;
                // Holds the raw value, or the command dictionary obtained when the value text
                // can't be parsed as a literal. In both cases it is what gets executed at the
                // recursive call below.
                object valcmd;
                Type t = null;

                var pi = memberInfo as PropertyInfo;
                var fi = memberInfo as FieldInfo;
                var isField = fi != null;
                var isProperty = pi != null;

                if (isProperty || isField)
                {
                    // Without a value key the command is a read. The current value is published as
                    // info text and returned, and nothing is assigned.
                    if (!method.ContainsKey(MethodProcessing.PropFieldValueStr))
                    {
                        // Get property or field value
                        bError = false;
                        var val = isProperty
                            ? pi.GetValue(execObject.Tag, null)
                            : fi.GetValue(execObject.Tag);

                        _messagePublisher.PublishMessage(MsgType.Info, GetResultString(val,true));

                        return val;
                    }

                    // The member's declared type guides literal parsing of the value text.
                    t = isProperty ? pi.PropertyType : fi.FieldType;
                }

                // Any member kind other than method, property or field is treated as unmatched.
                if (!isField && !isProperty)
                {
                    _messagePublisher.PublishMessage(MsgType.Error, "Member (" + method.DicToString() + ") couldn't be matched.");
                    bError = true;
                    checkPassed = false;
                    return null;
                }

                // Single Property / Field value, not an array
                // variants: abc, aaa:$bbb, aaa:{ccc ddd}, { ccc ddd }, $variable, aaa:$(variable) bbb

                var setValue = method[MethodProcessing.PropFieldValueStr];
                valcmd = setValue;
                var svs = setValue as string;

                // Only string values are parsed here. A non-string value, such as a nested command
                // dictionary, leaves parsedParam null and is executed below.
                if (svs != null) // set value as string
                {
                    var sv = svs;

                    // The first attempt reads the text as a literal of the member type.
                    parsedParam = MethodProcessing.ParseParameter(t, sv, out var error);

                    if (!string.IsNullOrEmpty(error))
                    {
                        // Couldn't simply parse, try complex method (or variable) {} invocation
                        parsedParam = null; // No parameter
                        // When literal parsing fails, the same text is re-read as a command. Its
                        // result is then used as the value, so a field can be set from another
                        // call's output.
                        valcmd = MethodProcessing.GetMethodDict(svs, out var errMsg, out var IsComment);    // invokes another command

                        if (!string.IsNullOrEmpty(errMsg))
                        {
                            _messagePublisher.PublishMessage(MsgType.Error,
                                $"Couldn't parse property / field value:{errMsg}, error after 1st parse:{error}");
                            bError = true;
                            checkPassed = false;
                            return null;
                        }
                    }
                }

                // Reached when the value wasn't a string or the literal parse gave way to a
                // command. The nested command's result becomes the value to assign.
                if (parsedParam == null) // parameter needs to be executed
                {
                    // Invoke a method to get the value...
                    parsedParam = ExecuteMethod((Dictionary<string, object>) valcmd, out var passed, out bError);
                    checkPassed &= passed;
                    if (bError)
                    {
                        return null;
                    }
                }

                // A nested command that returns null also counts as an unparsable value.
                if (parsedParam == null)
                {
                    _messagePublisher.PublishMessage(MsgType.Error, $"Value ({setValue}) couldn't be parsed.");
                    bError = true;
                    checkPassed = false;
                    return null;
                }

                // The value is fitted to the member's declared type before assignment.
                var willSetValue = isField
                    ? parsedParam.TryConvertBestChoice(fi.FieldType)
                    : parsedParam.TryConvertBestChoice(pi.PropertyType);

                // The direct assignment is used when no Obj0 delegate exists or it returns false.
                // Otherwise the assignment is wrapped in a Func and run by Obj1.
                if (execObject.Obj0 == null || !execObject.Obj0())
                {
                    if (isField)
                    {
                        fi.SetValue(execObject.Tag, willSetValue);
                    }
                    else
                    {
                        pi.SetValue(execObject.Tag, willSetValue, null);
                    }
                }
                else
                {
                    Func<object> fs;
                    if (isField)
                    {
                        fs = () =>
                        {
                            fi.SetValue(execObject.Tag, willSetValue);
                            return null;
                        };
                    }
                    else
                    {
                        fs = () =>
                        {
                            pi.SetValue(execObject.Tag, willSetValue, null);
                            return null;
                        };
                    }
                    // The Func returns null, so Obj1's result carries no meaning here and is
                    // dropped.
                    execObject.Obj1(fs);
                }

                bError = false;
                // Returns the value as it appeared in the command, not the converted value that
                // was assigned.
                return setValue;
            }

            #region Parameter Processing

            var methodParamsArr = methodInfo.GetParameters(); // One or more entries

            // Every method parameter must have a key in the dictionary. All missing names are
            // reported first, then execution fails once.
            var missingParamNames =
                methodParamsArr.Where(x => !method.ContainsKey(x.Name)).Select(x => x.Name);
            var missingParams = false;

            // ReSharper disable once LoopCanBePartlyConvertedToQuery
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var mpn in missingParamNames)
            {
                missingParams = true;
                _messagePublisher.PublishMessage(MsgType.Error, "Parameter " + mpn + " is missing!");
            }

            if (missingParams)
            {
                _messagePublisher.PublishMessage(MsgType.Error, "Unable to execute: " + method.DicToString());
                checkPassed = false;
                bError = true;
                return null;
            }

            // executed in order...
            var methodParams = methodParamsArr.ToDictionary(parInf => parInf, parInf => (object)null);
            // methodParams holds one null slot per parameter in declaration order, and its values
            // later become the invoke argument array. Structural keys are removed so only argument
            // and special keys are left to walk.
            var methodKeys = method.Keys.ToList();

            methodKeys.Remove(MethodProcessing.FuncStr);
            methodKeys.Remove(MethodProcessing.PropFieldStr);
            methodKeys.Remove(MethodProcessing.PropFieldValueStr);

            var specialMethodValues = new Dictionary<SpecialKeys, object>();
            var returnvalFlags = SpecialKeyReturnFlags.None;
            var expectReturn = false;
            object expectResult = null;

            foreach (var methodDictKey in methodKeys)
            {
                Type argType;
                SpecialKeys specialKey;
                ParameterInfo methodParam = null;

                // The return key is matched by prefix with case ignored, so extra flag text can
                // follow it in the same key.
                if (methodDictKey.StartsWith(MethodProcessing.ReturnStr, true, null))
                {
                    if (methodInfo.ReturnType == typeof(void))
                    {
                        _messagePublisher.PublishMessage(MsgType.Error, "Can't compare return value of void method: " + method.DicToString());
                        checkPassed = false;
                        bError = true;
                        return null;
                    }

                    argType = methodInfo.ReturnType;
                    specialKey = SpecialKeys.Return;

                    // Each flag string found in the lowercased key is ORed into returnvalFlags. A
                    // key holding the texts of both Poll and Strict enables both.
                    var lowerRetKey = methodDictKey.ToLower();

                    // Check for additional return info
                    returnvalFlags = MethodProcessing.SpecialKeyReturnFlagStrings
                        .Where(specialKeyReturnFlagString => lowerRetKey.Contains(specialKeyReturnFlagString.Value))
                        .Aggregate(returnvalFlags,
                            (current, specialKeyReturnFlagString) => current | specialKeyReturnFlagString.Key);
                }
                else if (Enum.TryParse(methodDictKey, true, out specialKey))
                {
                    // Same as switch:
                    argType = typeof(double); // setting the argtype not really necessary
                    // TolAbsDiscr keeps its value as object instead of double. It reaches
                    // ProcessResults only when ToleranceAbs is absent.
                    if (specialKey == SpecialKeys.TolAbsDiscr)
                    {
                        argType = typeof(object);
                    }
                }
                else
                {
                    // Generic parameter from method
                    methodParam = methodParamsArr.FirstOrDefault(x => string.Compare(x.Name, methodDictKey, StringComparison.OrdinalIgnoreCase) == 0);

                    if (methodParam == null)
                    {
                        _messagePublisher.PublishMessage(MsgType.Error,
                            "Unknown parameter: " + methodDictKey + " within method: " + method.DicToString());
                        checkPassed = false;
                        bError = true;
                        return null;
                    }

                    argType = methodParam.ParameterType;
                }

                var parameter = method[methodDictKey];
                string errMsg = null;

                // A dictionary under the return key is kept as expectResult and run after the
                // method call. Under any other key it is run now, and its result becomes the
                // argument.
                if (parameter is Dictionary<string, object>)
                {
                    if (specialKey == SpecialKeys.Return) // Return Specifier
                    {
                        expectReturn = true;
                        expectResult = method[methodDictKey];
                        // Clearing parameter here sends the return case through the null check
                        // below without an error, and it is stored as a null Return value.
                        parameter = null; // No argument
                    }
                    else
                    {
                        // Function as parameter
                        parameter = ExecuteMethod((Dictionary<string, object>)parameter, out var passed, out bError);
                        checkPassed &= passed;
                        if (bError)
                        {
                            return null;
                        }
                    }
                }
                else if (parameter is string)
                {
                    // A single string for an array parameter becomes a one-element array; for
                    // example "5" for an int[] parameter gives new int[] { 5 }.
                    if (argType.IsArray)
                    {
                        // Create a single element array and assign
                        var elementType = argType.GetElementType();
                        parameter = MethodProcessing.ParseParameter(elementType, (string)parameter, out errMsg);
                        var arrayInstance = Array.CreateInstance(elementType, 1);
                        arrayInstance.SetValue(parameter, 0);
                        parameter = arrayInstance;
                    }
                    else
                    {
                        // Normal property or field
                        parameter = MethodProcessing.ParseParameter(argType, (string)parameter, out errMsg);
                    }
                }
                else if (parameter is Array)
                {
                    // Arrays are handled individually for each element
                    var arrayParams = (Array)parameter;
                    // The element type comes from an array type, or from a generic type with
                    // exactly one type argument such as List<string>. Dictionary<K,V> has two
                    // arguments, so it falls through to the conversion error.
                    var methodElementType = argType.IsArray ? argType.GetElementType() : null;
                    if (methodElementType == null && argType.IsGenericType)
                    {
                        // I.e. List<string>
                        var genType = argType.GetGenericArguments();
                        methodElementType = genType.Length == 1 ? genType[0] : null;
                    }

                    if (methodElementType != null)
                    {
                        var elementCount = arrayParams.Length;
                        // The elements are always collected into a plain array of the element
                        // type. TryConvertBestChoice later fits it to the parameter type.
                        var instArray = Array.CreateInstance(methodElementType, elementCount);
                        var enumer = arrayParams.GetEnumerator();

                        for (var i = 0; i < elementCount; i++)
                        {
                            if (!enumer.MoveNext())
                            {
                                throw new Exception($"Expected {elementCount} elements, but found only {i + 1}");
                            }
                            var itd = enumer.Current;
                            // String elements are parsed as literals; any other element is run as
                            // a nested command, and its result is stored.
                            if (itd is string)
                            {
                                var itStr = (string)itd;
                                itd = MethodProcessing.ParseParameter(methodElementType, itStr, out errMsg);
                                if (!string.IsNullOrEmpty(errMsg))
                                {
                                    bError = true;
                                    return null;
                                }
                            }
                            else
                            {
                                // Another method ... this will work at least on the first element.
                                itd = ExecuteMethod((Dictionary<string, object>)itd, out var passed, out bError);
                                checkPassed &= passed;
                                if (bError)
                                {
                                    return null;
                                }
                            }

                            instArray.SetValue(itd, i);
                        }
                        parameter = instArray;
                    }
                    else
                    {
                        _messagePublisher.PublishMessage(MsgType.Error, $"Unable to convert array argument {parameter} to parameter {methodDictKey} of type {argType}");
                        checkPassed = false;
                        bError = true;
                        return null;
                    }
                }
                else
                {
                    _messagePublisher.PublishMessage(MsgType.Error, "Unknown value type " + parameter + " of parameter " + methodDictKey);
                    checkPassed = false;
                    bError = true;
                    return null;
                }

                // Entered when parsing produced null or an error message, and decides whether this
                // is acceptable.
                if (parameter == null || !string.IsNullOrEmpty(errMsg))
                {
                    // If the method returns object, the expected return text can't be parsed
                    // against a concrete type yet. It is kept and parsed after the call against
                    // the result's runtime type.
                    if (!expectReturn
                        && specialKey == SpecialKeys.Return
                        && argType == typeof(object))
                    {
                        expectReturn = true;
                        expectResult = method[methodDictKey];
                    }
                    else if (!argType.IsValueType && method[methodDictKey] is string && (string)method[methodDictKey] == "null")
                    {
                        errMsg = "";
                        parameter = null;
                    }
                    else if (specialKey != SpecialKeys.Return)
                    {
                        PublishMessage(MsgType.Error,
                            $"Parameter processing failed: expected type:{argType}, parsed value {parameter ?? "null"} from {method[methodDictKey]}, additional error message:{errMsg}");
                        checkPassed = false;
                        bError = true;
                        return null;
                    }
                }

                if (methodParam != null)
                {
                    // Arguments are converted to the exact parameter type, and a null argument
                    // stays null.
                    methodParams[methodParam] = parameter == null ? null : parameter.TryConvertBestChoice(methodParam.ParameterType);
                }
                else
                {
                    // Dictionary.Add throws if a special key occurs twice, for instance two keys
                    // that both begin with the return prefix.
                    specialMethodValues.Add(specialKey, parameter);
                }
            }
            #endregion

            object result;
            bool res;

            try
            {
                // Invoke method
                var call = 0;

                // The Poll flag makes the method be invoked repeatedly until ProcessResults
                // accepts the result or the timeout runs out.
                var reInvokeForReturnVal = (returnvalFlags & SpecialKeyReturnFlags.Poll)
                                           == SpecialKeyReturnFlags.Poll;

                // True when Strict is not requested, which makes a re-invoke timeout a
                // warning rather than an error.
                var warnNoMatchAfterTimeout = (returnvalFlags & SpecialKeyReturnFlags.Strict)
                                              != SpecialKeyReturnFlags.Strict;

                var addDelay = 0.0;
                var repeatDelay = 0.0;
                object noMatchAfter = null;
                object retryAfter = null;
                object retMultiResultWarnOnExtras = null;

                // The polling window defaults to 500 ms when no TimeOut key is given.
                var timeoutTimeSpan = TimeSpan.FromMilliseconds(500);

                if (specialMethodValues.TryGetValue(SpecialKeys.Sleep, out result))
                {
                    // Sleep is added before every invocation, while SleepAfter is
                    // slept once after the loop. A value that Convert.ChangeType can't turn into a
                    // double throws and is reported by the catch below.
                    addDelay = (double)Convert.ChangeType(result, typeof(double));
                }

                if (specialMethodValues.TryGetValue(SpecialKeys.SleepAfter, out result))
                {
                    repeatDelay = (double)Convert.ChangeType(result, typeof(double));
                }

                if (specialMethodValues.TryGetValue(SpecialKeys.Tolerance, out result))
                {
                    // Tolerance is stored in retryAfter and ToleranceAbs in noMatchAfter. Both are
                    // only passed on to ProcessResults, and the loop's timing depends on
                    // timeoutTimeSpan alone.
                    retryAfter = (double)Convert.ChangeType(result, typeof(double));
                }

                if (specialMethodValues.TryGetValue(SpecialKeys.ToleranceAbs, out result))
                {
                    noMatchAfter = (double)Convert.ChangeType(result, typeof(double));
                }

                if (specialMethodValues.TryGetValue(SpecialKeys.TolAbsDiscr, out result))
                {
                    retMultiResultWarnOnExtras = result;
                }

                if (specialMethodValues.TryGetValue(SpecialKeys.TimeOut,out result))
                {
                    // TimeOut is given in milliseconds, so a value of 2000 gives a two-second
                    // polling window.
                    timeoutTimeSpan = TimeSpan.FromMilliseconds((double)Convert.ChangeType(result, typeof(double)));
                }

                // Without a Return key the expected value is the BindingFlags.IgnoreReturn marker,
                // the same marker a void call's result is set to below.
                var expectedValue = specialMethodValues.TryGetValue(SpecialKeys.Return, out result)
                    ? result
                    : BindingFlags.IgnoreReturn;

                var parameters = methodParams.Values.ToArray();
                var timeoutNotified = false;
                // The polling window is measured from here, before the first delay and invocation.
                var timerStart = DateTime.Now;

                do
                {
                    // Determine delay time (before invocation)
                    // at least Sleep(0) is always done (Doing other waiting jobs).
                    call++;

                    // Remainder: BackgroundThreadWorker queue is processed on a background thread
                    // if WaitForIddle is false OR Main Thread if on IddleHandler event
                    RandomSleep(addDelay);

                    // Computed before the call: it is true only while polling and still inside the
                    // timeout window at the start of this iteration.
                    var loopForReturn = reInvokeForReturnVal && (DateTime.Now - timerStart) < timeoutTimeSpan;

                    if (execObject.Obj0 == null || !execObject.Obj0())
                    {
                        result = methodInfo.Invoke(execObject.Tag, parameters);
                    }
                    else
                    {
                        // Have to stubbornly try wait for query..
                        result = execObject.Obj1(new Func<object>(() => methodInfo.Invoke(execObject.Tag, parameters)));
                    }

                    // A void call yields the IgnoreReturn marker instead of null, so
                    // ProcessResults and callers get a non-null result.
                    if (methodInfo.ReturnType == typeof(void) && result == null)
                    {
                        result = BindingFlags.IgnoreReturn;
                    }

                    // Updated on every invocation, so StoreLastReturn sees the value from the
                    // final poll attempt.
                    LastReturn = result;

                    // The deferred expected value is worked out once, after the first invocation,
                    // and then reused on every later poll iteration.
                    if (expectReturn)
                    {
                        expectReturn = false;
                        // A null result makes GetType throw, and the catch below reports that as
                        // an execution error.
                        var t = result.GetType();
                        var str2 = expectResult as string;
                        if (str2 != null)
                        {
                            expectedValue = MethodProcessing.ParseParameter(t, str2, out var parseError);

                            if (!string.IsNullOrEmpty(parseError) || expectedValue == null)
                            {
                                _messagePublisher.PublishMessage(MsgType.Error,$"Parameter processing failed: expected type:{t}, parsed value {expectedValue ?? "null"} from {str2}, additional error message:{parseError}");
                                checkPassed = false;
                                bError = true;
                                return null;
                            }
                        }
                        else
                        {
                            var str3 = expectResult as Dictionary<string, object>;
                            if (str3 != null)
                            {
                                // Expected result is method to call to get the return value...
                                expectedValue = ExecuteMethod(str3, out var passed, out bError);

                                checkPassed &= passed;
                                
                                if (bError)
                                {
                                    return null;
                                }
                            }
                            else
                            {
                                _messagePublisher.PublishMessage(MsgType.Error, "Failed to execute Return value");
                                checkPassed = false;
                                bError = true;
                                return null;
                            }
                        }
                    }

                    // While re-invoking, Strict is removed from the flags given to
                    // ProcessResults. An early mismatch is then only a retry, and the loop decides
                    // failure on timeout.
                    var compReturn = returnvalFlags;
                    if (reInvokeForReturnVal)
                    {
                        compReturn &= ~SpecialKeyReturnFlags.Strict;
                    }

                    // ToleranceAbs takes precedence over TolAbsDiscr in the fourth argument.
                    res = ProcessResults(result, 
                                         expectedValue, 
                                         retryAfter, 
                                         noMatchAfter ?? retMultiResultWarnOnExtras, 
                                         out bError, 
                                         compReturn);

                    if (bError)
                    {
                        checkPassed = false;
                        return false; // No variants
                    }
                    
                    // The loop stops on a match, or after the single call when polling is off,
                    // whatever the comparison gave.
                    if (res || !reInvokeForReturnVal)
                    {
                        break;
                    }

                    // While still inside the window, a mismatch just triggers another attempt.
                    if (!timeoutNotified && loopForReturn) { continue; }

                    // The first mismatch after the window closes only sets the flag, so one more
                    // invocation runs. For example, with a 500 ms timeout, the attempt after
                    // elapsed time passes 500 ms is followed by one final attempt before the
                    // timeout is reported.
                    if (!timeoutNotified)
                    {
                        timeoutNotified = true;
                    }
                    else
                    {
                        // Timeout..
                        _messagePublisher.PublishMessage(warnNoMatchAfterTimeout ? MsgType.Warning : MsgType.Error,
                            $"Timeout after {timeoutTimeSpan} when executing {methodInfo.Name} (number of executions: {call})");

                        checkPassed = false;
                        // Without the Strict flag a timeout is only a warning: the check
                        // fails but bError stays false, so script execution goes on.
                        bError = !warnNoMatchAfterTimeout;
                        return false;
                    }
                } while (!IsCancellationPending);

                // SleepAfter runs once after the loop. This includes a loop ended by cancellation,
                // in which case res holds the last comparison.
                RandomSleep(repeatDelay);
            }
            catch (Exception e)
            {
                // Covers failures in converting the special values, in the invocation, and in
                // nested commands run inside the loop.
                _messagePublisher.PublishMessage(MsgType.Error, "Execution: " + e.CombineAllExceptions());
                checkPassed = false;
                bError = true;
                return false;
            }

            // Merges this call's comparison with any failures from nested commands collected
            // earlier.
            checkPassed &= res;

            // With Strict, any failed check, including one from a nested command, becomes an
            // error so the caller stops.
            if (((returnvalFlags & SpecialKeyReturnFlags.Strict) == SpecialKeyReturnFlags.Strict) && !checkPassed)
            {
                bError = true;
            }
            else
            {
                bError = false;
            }
            // Returns the last invocation's result, or the IgnoreReturn marker for void methods.
            return result;
        }

        #region Return Value, exposes method return value

        public object LastReturn { get; private set; }

        /// <summary>
        /// Stores the most recent invocation result under the given variable name through SetVar.
        /// </summary>
        public void StoreLastReturn(string name)
        {
            SetVar(name, LastReturn);
        }

        #endregion
        #region Sleeping

        // RandomSleep will sleep for random time or for given time period or disable random sleep for specific
        // commands.
        public bool RandomSleepEnable { get; set; }

        /// <summary>
        /// Inhibit takes precedence over every other setting: only the passed amount is slept, with
        /// no random part added.
        /// </summary>
        public bool RandomSleepInhibit { get; set; }

        /* 
         * Sleep time is the random sleep (calculated from minimum and maximum) [if enabled]
         * 
         * plus any addition(as passed to Repeat command)
         * 
         * During Repeats : Sleep
         * 
         * After (all) Repeats: SleepAfter --> RandomSleep(SleepAfter)
         * 
         * RandomSleep() --> sleep as passed to RandomSleep Command
         */

        public void RandomSleepCfg(int min, int max)
        {
            // These bounds are passed to RandIntII whenever a random part is added.
            _randomSleepMin = min;
            _randomSleepMax = max;
        }
        
        public void RandomSleep()
        {
            // The -1 argument selects a purely random sleep, whatever RandomSleepEnable is set to.
            RandomSleep(-1);
        }

        public void RandomSleep(double addSlp)
        {
            // Let other thread(s) gain time (on single core machine especially)
            if (RandomSleepInhibit)
            {
                Sleep(addSlp);
                return;
            }

            // Any negative amount means random only. The random part is used here even when
            // RandomSleepEnable is false.
            if (addSlp < 0)
            {
                Sleep(_messagePublisher.RandIntII(_randomSleepMin, _randomSleepMax));
                return;
            }

            if (RandomSleepEnable)
            {
                // With min 10, max 20 and addSlp 100, the sleep is RandIntII(10, 20) + 100.
                Sleep(_messagePublisher.RandIntII(_randomSleepMin, _randomSleepMax) + addSlp);
            }
            else
            {
                Sleep(addSlp);
            }
        }

        #endregion

        #region Late Return

        /// <summary>
        /// The index of the newest queued late return, which is -1 when the queue is empty.
        /// </summary>
        public int LateReturnCurrentIndex => _returnLateQueue.Count - 1;

        public bool LateReturnQueueEmpty => _returnLateQueue.Count == 0;

        /// <summary>
        /// The index that the next enqueued late return will receive.
        /// </summary>
        public int LateReturnNextIndex => _returnLateQueue.Count;

        public void EnqueueLateReturnCallback(CallBack callback)
        {
            // The callback is wrapped as a one-entry command under ReturnLateCallbackStr, so it
            // shares the queue with the Ret_ commands queued by EnqueueFromStream.
            var cmd = new Dictionary<string,object>(1)
            {
                [MethodProcessing.ReturnLateCallbackStr] = callback
            };

            // Setting this flag marks that queued late returns are waiting to be processed.
            BeforeProcessLateReturns = true;

            _returnLateQueue.Enqueue(new ObjectContainer<string, Dictionary<string, object>>("EnqueueLateReturnCallback", cmd));
        }

        public string CurrentRepeatInfo
        { 
            get
            {
                // Returns an empty string until a reader has been passed to EnqueueFromStream.
                if (_commandReader == null) return "";
                return _commandReader.RepeatInfo;
            }
        }
            
        /// <summary>
        /// Returns true when one command was read and ran without error. It returns false at end of
        /// input or on failure, and bError separates a real error from a plain end of input.
        /// </summary>
        private bool EnqueueFromStream(CommandReader cr, out bool bError)
        {

            // Kept so CurrentRepeatInfo can report on the reader in use.
            _commandReader = cr;

            // No command available. Leftover text and reader errors are reported, but only a
            // reader error sets bError.
            if (!MethodProcessing.GetCommand(cr))
            {
                bError = false;
                if (!cr.FoundCommand)
                {
                    _messagePublisher.PublishMessage(MsgType.Warning, $"Nothing to execute, (reminder: {cr.Reminder}) forgot semicolon? Only comments?");
                }
                if (!string.IsNullOrEmpty(cr.Reminder))
                {
                    _messagePublisher.PublishMessage(MsgType.Error, $"Unexpected EOF, reminder:{cr.Reminder}, forgot semicolon? ({cr.LineInfo})");
                }
                if (!string.IsNullOrEmpty(cr.Error))
                {
                    _messagePublisher.PublishMessage(MsgType.Error, "GetCommand error: {0}", cr.Error);
                    bError = true;
                }
                return false;
            }

            // Script code goes to Expr instead of being parsed as a command. Compile is cleared
            // first so the next read is handled as a normal command.
            if (cr.Compile)
            {
                if (ReportLineNumbers) _messagePublisher.PublishMessage(MsgType.Cmd, "{0} execute {1} code...", cr.LineInfo, cr.ScriptCode);
                cr.Compile = false;
                try
                {
                    Expr(cr.Command, cr.ScriptCode, cr.CommandIsFile);
                    bError = false;
                }
                catch (Exception e)
                {
                    _messagePublisher.PublishMessage(MsgType.Error, "EnqueueFromStream: Run code failed:" + e.CombineAllExceptions());
                    bError = true;
                    return false;
                }
            }
            else
            {
                var method = MethodProcessing.GetMethodDict(cr.Command, out var errMsg, out var isComment);

                var cmdInfo = ReportLineNumbers ? cr.LineInfo + " " + cr.Command : cr.Command;

                // An unparsable command makes the overall result false by clearing
                // _tbResultAnding.
                if (method == null)
                {
                    _messagePublisher.PublishMessage(MsgType.Cmd, cmdInfo);
                    _tbResultAnding = false;
                    _messagePublisher.PublishMessage(MsgType.Error, "EnqueueFromStream: GetMethodDict failed: " + errMsg);
                    bError = true;
                    return false;
                }
                object retLate;

                // A ReturnLate command is split in two. With the name "Obj.Read", "Obj.Cmd_Read"
                // is run now and "Obj.Ret_Read" is queued. Replace acts on every dot, so "A.B.C"
                // becomes "A.Cmd_B.Cmd_C".
                if (method.TryGetValue(MethodProcessing.ReturnLateStr, out retLate))
                {
                    // "ReturnLate:String" or "ReturnLate:void"
                    // -->
                    // Method:..(____params___)
                    // Method:..->Return late (___params____)
                    // Method2:(CallBack to class)
                    var returnTypeStr = retLate;

                    // Verify Method
                    // ReSharper disable once UseNullPropagation
                    if (!(method[MethodProcessing.FuncStr] is string fname))
                    {
                        _tbResultAnding = false;
                        _messagePublisher.PublishMessage(MsgType.Error, "EnqueueFromStream: ReturnLate failure: Unknown method.....");
                        bError = true;
                        return false;
                    }

                    method.Remove(MethodProcessing.ReturnLateStr);
                    method.Remove(MethodProcessing.FuncStr);

                    var retmethod = new Dictionary<string, object>();

                    method[MethodProcessing.FuncStr] = fname.Replace(".", ".Cmd_");
                    retmethod[MethodProcessing.FuncStr] = fname.Replace(".", ".Ret_");

                    // Any ReturnLate value except the string "void" becomes the Return key of the
                    // queued call, so its result will be checked against it.
                    if (!(returnTypeStr is string rt) || string.CompareOrdinal(rt, "void") != 0)
                    {
                        retmethod[MethodProcessing.ReturnStr] = returnTypeStr;
                    }

                    BeforeProcessLateReturns = true;

                    // The queued call is labelled with the command text and is not run here.
                    _returnLateQueue.Enqueue(new ObjectContainer<string, Dictionary<string, object>>(cmdInfo, retmethod));
                }

                if (SingleStep)
                {
                    var userResponse = GetUserInputStr(cmdInfo + "// SingleStep enabled, HIT ENTER to execute or type 'exit' to execute and disable SingleStep or 'cancel' to stop all execution.");

                    // A null response leaves SingleStep on and runs the command as usual.
                    if (userResponse != null)
                    {
                        var trimmed = userResponse.Trim().ToLower();

                        if (trimmed == "exit")
                        {
                            SingleStep = false;
                        }
                        else if (trimmed == "cancel")
                        {
                            // On "cancel" the worker is asked to cancel and the current command is
                            // not run.
                            CancelAsync();
                            bError = true;
                            return false;
                        }
                    }
                }
                else if (!CommandEchoDisable && !isComment)
                {
                    _messagePublisher.PublishMessage(MsgType.Cmd, cmdInfo);
                }

                ExecuteMethod(method, out var executeResult, out bError);

                // Each command's check result is ANDed into the running overall result, so one
                // failed check keeps it false.
                _tbResultAnding &= executeResult;

                return !bError;
            }
            return true;
        }

        /// <summary>
        /// Clears only the pending late-return commands. Collected results in
        /// _returnLateResultQueue remain.
        /// </summary>
        public void ClearLateReturns() => _returnLateQueue.Clear();

        /// <summary>
        /// Takes the oldest collected late-return result, or publishes a warning and returns null
        /// when none remain.
        /// </summary>
        public object DequeueLateReturn()
        {
            if (_returnLateResultQueue.Count > 0)
            {
                return _returnLateResultQueue.Dequeue();
            }
            PublishMessage(MsgType.Warning,"Queue is empty!");
            return null;
        }

        public object[] DequeueLateReturnsToArray()
        {
            // Drains every collected result in queue order, so index 0 holds the oldest.
            var arr = new object[_returnLateResultQueue.Count];
            var i = 0;
            while (_returnLateResultQueue.Count > 0)
            {
                arr[i++] = _returnLateResultQueue.Dequeue();
            }
            return arr;
        }

        #endregion

    }
        
}
