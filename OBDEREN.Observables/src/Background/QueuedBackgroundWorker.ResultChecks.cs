/*
 * Compares a method's return value with an expected value, reports the outcome through
 * _messagePublisher and returns whether the check passed. The out flag error is set when no
 * comparison could be made at all. The checks run in a fixed order and the first one that applies
 * returns: first the don't-care markers, then a discrete absolute tolerance, then general
 * tolerances, then bit masks, then scalar equality, and last an element-by-element array
 * comparison. compareFlags sets the message level used when a check fails.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using OBDEREN.Observables.Messaging;
using static OBDEREN.Common.MethodParse.MethodProcessing;
using OBDEREN.Common.Utils;

namespace OBDEREN.Observables.Background
{
    /// <summary>
    /// This class contains methods, members, events to run the method with queued call method inside a background worker 
    /// within a queue
    /// </summary>    
    public partial class QueuedBackgroundWorker : BackgroundWorker, IMessagePublisher
    {
        /// <summary>
        /// This routine checks the method result against the prepared expected results. 
        /// It can compare the type, single values and arrays (the results are compared element by element)
        /// The results can be tollerance checked using tolRel and tolAbs parameters (in case of scalar numeric results & expectations)
        /// Or bit checked (in case of scalar integer results & expectations)
        /// </summary>
        /// <param name="result">The result</param>
        /// <param name="expectedResult">Expected result</param>
        /// <param name="tolRel">Relative error tolerance</param>
        /// <param name="tolAbs">Absolute error tolerance</param>
        /// <param name="error">On exit true if can't compare results (exception / type mismatch / etc.)</param>
        /// <param name="compareFlags">Special flags for the check.
        /// None - no flags check.
        /// ErrorBit / WarningBit - a failed check is published as Error / Warning instead of Failure.
        /// BitsHigh / BitsLow - the result and the expected result are compared as integer bit masks:
        /// with BitsHigh all bits of the expected mask must be set in the result, with BitsLow none of them may be set.
        /// If the result array longer than the expected results only initial elements are checked
        /// </param>
        /// <returns>True if the expected result matches the actual result</returns>
        public bool ProcessResults(dynamic result, dynamic expectedResult, dynamic tolRel, dynamic tolAbs,
            out bool error, SpecialKeyReturnFlags compareFlags = SpecialKeyReturnFlags.None)
        {
            // A failed check is published as Failure by default. ErrorBit takes precedence over
            // WarningBit when both are set.
            MsgType resultMsg = MsgType.Failure;
            if ((compareFlags & SpecialKeyReturnFlags.ErrorBit) == SpecialKeyReturnFlags.ErrorBit)
                resultMsg = MsgType.Error;
            else if ((compareFlags & SpecialKeyReturnFlags.WarningBit) == SpecialKeyReturnFlags.WarningBit)
                resultMsg = MsgType.Warning;

            // A null tolerance means that tolerance was not requested. A result that does not
            // match is then judged by the later equality, bit or array checks instead.
            bool isRelChk = tolRel != null;
            bool isAbsChk = tolAbs != null;
            // The value BindingFlags.IgnoreReturn marks a value as "don't care". Any other value,
            // including null, is checked.
            bool isResCk = !(result is BindingFlags) || (BindingFlags) result != BindingFlags.IgnoreReturn;
            bool isExpResCk = !(expectedResult is BindingFlags) || (BindingFlags)expectedResult != BindingFlags.IgnoreReturn;
            //Result check
            if (!isResCk && !isExpResCk)
            {
                // When both values are don't care, tolerances and flags make no sense and are
                // rejected. Without them, control falls through every later branch to the "Nothing
                // to check" message and returns true.
                if (isRelChk || isAbsChk || (compareFlags != SpecialKeyReturnFlags.None))
                {
                    _messagePublisher.PublishMessage(MsgType.Error,
                        "ProcessResults: All results defined as don't care, still tolerances or compare flags are given. (tolRel:{0}, tolAbs:{1}, compareFlags:{2})",
                        tolRel, tolAbs, compareFlags);
                    error = true;
                    return false;
                }
            }
            // When the expected value is don't care but the result is given, control does not stop
            // here. It reaches the final block, which only publishes the result and ignores any
            // tolerances.
            if (!isResCk && isExpResCk)
            {
                _messagePublisher.PublishMessage(MsgType.Error,
                    "ProcessResults: Expected results is given but result is don't care. (expectedResult:{0}, tolRel:{1}, tolAbs:{2}, compareFlags:{3})",
                    expectedResult, tolRel, tolAbs, compareFlags);
                error = true;
                return false;
            }
            // This branch handles an absolute tolerance alone that IsDiscrete classifies as
            // discrete. The test is strict: result 10, expected 8 and tolAbs 2 give diff 2, and 2
            // < 2 is false, so the check reports a mismatch.
            if ((isResCk && isExpResCk) && !isRelChk && isAbsChk && NumericExtensions.IsDiscrete(tolAbs))
            {
                dynamic diff = result - expectedResult;
                // The arithmetic is dynamic, so comparing with 0.0 and negating works for any
                // numeric type that supports these operators.
                if (diff < 0.0) diff = -diff;
                dynamic chkRes = diff < tolAbs;
                //Absolute discrete tolerance check
                var checkMsg = string.Format(
                    "Absolute discrete tolerance check {0}, result:{1:G4}, expected:{2:G4}, err:{3:G4}, absTol:{4:G4}",
                    chkRes ? "passed" : "mismatch", result, expectedResult, diff, tolAbs);
                _messagePublisher.PublishMessage(chkRes ? MsgType.Info : resultMsg, checkMsg);
                error = false;
                return chkRes;
            }
            // The overload is chosen by which tolerances are present. The helpers supply the
            // limits and errors that appear in the message.
            if ((isResCk && isExpResCk) && (isRelChk || isAbsChk))
            {
                // Dynamic arithmetic and formatting on non-numeric values can throw. Such
                // exceptions are reported as an error, not as a failed check.
                try
                {
                    bool chkRes;
                    object errAbs;
                    object errRel;
                    object lowerLimit;
                    object upperLimit;
                    bool absNotRel;
                    if (isRelChk && isAbsChk)
                    {
                        chkRes = NumericExtensions.CheckTolerance(realValue: result, idealValue: expectedResult,
                            tolRel: tolRel, tolAbs: tolAbs, lowerLimit: out lowerLimit, upperLimit: out upperLimit,
                            errAbs: out errAbs, errRel: out errRel, absNotRel: out absNotRel);
                    }
                    else if (isAbsChk)
                    {
                        chkRes = NumericExtensions.CheckToleranceAbs(realValue: result, idealValue: expectedResult,
                            tolerance: tolAbs, lowerLimit: out lowerLimit, upperLimit: out upperLimit,
                            errAbs: out errAbs, errRel: out errRel);
                        // absNotRel only chooses the "Absolute" or "Relative" label in the
                        // message. It is fixed here because only one tolerance exists.
                        absNotRel = true;
                    }
                    else
                    {
                        chkRes = NumericExtensions.CheckTolerance(realValue: result, idealValue: expectedResult,
                            tolerance: tolRel, lowerLimit: out lowerLimit, upperLimit: out upperLimit,
                            errAbs: out errAbs, errRel: out errRel);
                        absNotRel = false;
                    }
                    //Tolerance check
                    string resStr = string.Format(
                        "{5} tolerance check {0} (errRel:{6,8:000.00%}), result:{1:G4}, expected range:{2:G4}...{3:G4}, nominal:{4:G4}, errAbs:{9:G4}{7}{8}",
                        chkRes ? "passed" : "failed", result, lowerLimit, upperLimit, expectedResult,
                        absNotRel ? "Absolute" : "Relative", errRel, isAbsChk ? ", absTol:" + tolAbs.ToString("G4") : "",
                        isRelChk ? ", relTol:" + (tolRel * 100d).ToString("F2") + "%" : "",errAbs);
                    // In resStr, placeholder 5 is the label, 6 is errRel shown as a percentage and
                    // 9 is errAbs. relTol is multiplied by 100 first, so 0.05 is printed as 5.00%.
                    _messagePublisher.PublishMessage(chkRes ? MsgType.Info : resultMsg, resStr);
                    error = false;
                    return chkRes;
                }
                catch (Exception ex)
                {
                    _messagePublisher.PublishMessage(MsgType.Error, "Tolerance check exception occurred:" + ex);
                    error = true;
                    return false;
                }
            }
            if (isResCk && isExpResCk)
            {
                // This branch is reached only when no tolerance was given, because every tolerance
                // case has already returned. If both BitsHigh and BitsLow are set, BitsHigh
                // decides.
                if ((compareFlags & SpecialKeyReturnFlags.BitsHigh) == SpecialKeyReturnFlags.BitsHigh
                    || (compareFlags & SpecialKeyReturnFlags.BitsLow) == SpecialKeyReturnFlags.BitsLow)
                {
                    int res;
                    int mask;
                    try
                    {
                        // Both values must convert to int. A value that cannot be converted, such
                        // as text that is not a number or an out-of-range value, raises an
                        // exception that is reported as an error.
                        res = Convert.ChangeType(result, typeof(int));
                        mask = Convert.ChangeType(expectedResult, typeof(int));
                    }
                    catch (Exception ex)
                    {
                        _messagePublisher.PublishMessage(MsgType.Error, "Bit comparison exception:" + ex.Message);
                        error = true;
                        return false;
                    }
                    // Only the result bits that are also set in the mask remain for the test
                    // below.
                    var bitRes = res & mask;
                    bool chkRes;
                    if ((compareFlags & SpecialKeyReturnFlags.BitsHigh) == SpecialKeyReturnFlags.BitsHigh)
                    {
                        // BitsHigh passes only when every bit of the mask is set in the result, e.g.
                        // result 0b1011 with mask 0b0011 passes, mask 0b0100 fails.
                        chkRes = (bitRes == mask);
                    }
                    else
                    {
                        // BitsLow passes only when no mask bit is set in the result, e.g. result
                        // 0b1000 with mask 0b0011 passes.
                        chkRes = (bitRes == 0);
                    }
                    // The message logs the original values, not the converted ints.
                    _messagePublisher.PublishMessage(chkRes ? MsgType.Info : resultMsg, "Bit comparison ({0}), result:{1} mask:{2}{3}", compareFlags, result, expectedResult,
                        chkRes ? " (PASSED)" : " (MISMATCH)");
                    error = false;
                    return chkRes;
                }
                // The as operator yields null for non-arrays and for null, so a null value counts
                // as "non-array".
                Array expectedArr = expectedResult as Array;
                Array resultArr = result as Array;
                if ((expectedArr == null) && (resultArr == null))
                {
                    // The expected value is passed through TryConvertBestChoice toward the
                    // result's runtime type, so values of different types can compare equal. A
                    // null result skips the conversion, and then only a null expected value
                    // matches it.
                    if (result != null)
                        expectedResult = ConvertExtension.TryConvertBestChoice(expectedResult, result.GetType());
                    // When the values are equal, control continues to the generic "Result check
                    // passed" message below.
                    if (!object.Equals(result, expectedResult))
                    {
                        _messagePublisher.PublishMessage(resultMsg,
                            "Result check mismatch, got:" + GetResultString(result) +
                            " expected:" +
                            GetResultString(expectedResult));
                        error = false;
                        return false;
                    }
                }
                else if ((expectedArr == null) || (resultArr == null))
                {
                    // Mixing an array with a non-array cannot be compared, so this counts as an
                    // error rather than a plain mismatch.
                    _messagePublisher.PublishMessage(resultMsg, "Result check mismatch: Can't compare array and non-array type: " +
                                                  "expected:" +
                                                  (expectedArr == null ? "non-array" : "array") + " result: " +
                                                  (resultArr == null ? "non-array" : "array"));
                    error = true;
                    return false;
                }
                else
                {
                    // An expected array may be shorter than the result but never longer. The
                    // message arguments are passed as result length then expected length, matching
                    // placeholders {1} and {0}.
                    if (expectedArr.Length > resultArr.Length)
                    {
                        _messagePublisher.PublishMessage(resultMsg,
                            "Result check mismatch: Array with expected results must have equal or less elements than the actual result (N-exp:{1}, N-res:{0})",
                            resultArr.Length, expectedArr.Length);
                        _messagePublisher.PublishMessage(resultMsg,
                            "Result check mismatch: got:" +
                            GetResultString(result) +
                            " expected: " +
                            GetResultString(expectedResult));
                        error = true;
                        return false;
                    }
                    StringBuilder sb = new StringBuilder();
                    var expArrayEnum = expectedArr.GetEnumerator();
                    var resultArrEnum = resultArr.GetEnumerator();
                    int cnt = 0;
                    // Because of short-circuit evaluation, the expected enumerator advances first.
                    // The loop therefore ends once the expected elements are used up, and the
                    // remaining result elements are never visited.
                    while (expArrayEnum.MoveNext() && resultArrEnum.MoveNext())
                    {
                        object exp = expArrayEnum.Current;
                        object res = resultArrEnum.Current;
                        // Elements are compared with Equals on the boxed values, without the
                        // conversion used for scalars. An int 1 therefore does not equal a long 1.
                        if (!exp.Equals(res))
                        {
                            //error at index {2}
                            sb.Append(string.Format("[{2}]got:{0},exp:{1};", res, exp, cnt));
                        }
                        // cnt ends equal to the number of expected elements compared, because the
                        // length check guarantees the result has at least that many.
                        cnt++;
                    }
                    // Every mismatching index is collected before a single report is made, so all
                    // differences appear in one message.
                    string errStr = sb.ToString();
                    if (!String.IsNullOrEmpty(errStr))
                    {
                        _messagePublisher.PublishMessage(resultMsg, "Result check mismatch within Array:" + errStr);
                        error = false;
                        return false;
                    }
                    string additionalMsg = "";
                    var additionalLvl = MsgType.Info;
                    // For example, a 5-element result checked against 3 expected values skips 2
                    // elements. The success is then published as a Warning, but the method still
                    // returns true.
                    if (cnt < resultArr.Length)
                    {
                        additionalMsg = $"(Skipped {(resultArr.Length - cnt)} elements)";
                        additionalLvl = MsgType.Warning;
                    }
                    _messagePublisher.PublishMessage(additionalLvl,
                        "Successfully compared " + expectedArr.Length +
                        " elements from: " +
                        GetResultString(result) + " with expected values." +
                        additionalMsg);
                    error = false;
                    return true;
                }
                // This line is reached only by the scalar path after equality succeeded, because
                // the array path returns on its own.
                _messagePublisher.PublishMessage(MsgType.Info, "Result check passed, read:" + GetResultString(result));
                error = false;
                return true;
            }
            //1) only result given
            if (isResCk)
            {
                // This block runs when there is no expected value to compare against. The result
                // is only logged, and an empty or whitespace string is not published.
                var resultStr = GetResultString(result, true);
                if (!string.IsNullOrWhiteSpace(resultStr))
                {
                    _messagePublisher.PublishMessage(MsgType.Info, "Result:" + resultStr);
                }
            }
            else
            {
                // This is reached when both values are don't care and no tolerances or flags were
                // given.
                _messagePublisher.PublishMessage(MsgType.Verbose, "Nothing to check (void method)");
            }
            error = false;
            return true;
        }

       
    }
}
