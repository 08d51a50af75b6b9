/*
 * Wraps one published message: the sender's runtime type, a name (often a MsgType), a value and
 * the local time at construction. BaseObsVal exposes these untyped, so consumers can handle any
 * ObsVal without its type arguments. The ToString(StringFormat) overload builds "time | name |
 * value | sender" layouts from flag combinations, and MessagePublisherExt classifies messages by
 * their MsgType name.
 */
using System;

namespace OBDEREN.Observables.Messaging {
    public abstract class BaseObsVal {
        /// <summary>
        /// Flags combine, for example Name | TimeStamp, and each one adds its part around the
        /// value.
        /// </summary>
        [Flags]
        public enum StringFormat : byte {
            SenderType = 0b001,
            Name = 0b010,
            TimeStamp = 0b100
        }
        public const string StringSeparator = " | ";
        public abstract object OName { get; }
        public abstract object OVal { get; }
        public abstract Type SenderBaseType { get; }
        public abstract Type SenderType { get; }
        public abstract Type ValType { get; }
        public abstract Type NameType { get; }
        public abstract DateTime Timestamp { get; }
        public abstract string ToString(BaseObsVal.StringFormat format);
    };

    public class ObsVal<TName, TValue> : BaseObsVal {
        private readonly Type _senderType;
        public override string ToString() => Name + StringSeparator + Val + StringSeparator + _senderType.Name;
        /// <summary>
        /// Starts from the value (null gives ""), prepends the name, appends the sender type and
        /// puts the time first. With all flags set this gives "12:00:00.000 | Info | text |
        /// MessagePublisher".
        /// </summary>
        public override string ToString(StringFormat format) {
            string str = "" + Val;
            if (format.HasFlag(StringFormat.Name)) {
                str = Name + StringSeparator + str;
            }
            if (format.HasFlag(StringFormat.SenderType)) {
                str = str + StringSeparator + _senderType.Name;
            }
            if (format.HasFlag(StringFormat.TimeStamp)) {
                str = _timeStamp.ToString("HH:mm:ss.fff") + StringSeparator + str;
            }
            return str;
        }
        public TName Name { get; private set; }

        public override object OName => Name;
        public TValue Val { get; private set; }
        public override object OVal => Val;
        /// <summary>
        /// Set at construction in local time, so it records when the message was created, not when
        /// it was delivered.
        /// </summary>
        private readonly DateTime _timeStamp = DateTime.Now;
        public ObsVal(object sender, TName name, TValue value) {
            // The sender must be non-null; only its type is kept.
            _senderType = sender.GetType();
            Name = name;
            Val = value;
        }
        /// <summary>
        /// GetType is called on the value itself, so a null value throws; NameType behaves the same
        /// way.
        /// </summary>
        public override Type ValType => Val.GetType();
        public override Type SenderType => _senderType;
        /// <summary>
        /// Returns the direct base type unless it is object, so a MessagePublisher sender reports
        /// TextWriter.
        /// </summary>
        public override Type SenderBaseType {
            get {
                Type t = _senderType.BaseType;
                if (t == typeof(object)) {
                    t = _senderType;
                }
                return t;
            }
        }
        public override Type NameType => Name.GetType();
        public override DateTime Timestamp => _timeStamp;
    }

    public static class MessagePublisherExt {
        /// <summary>
        /// Only MsgType names qualify; messages named by a string, such as console text, return
        /// false.
        /// </summary>
        public static bool IsErrorOrFailureOrWarning(this BaseObsVal obsv) {
            var r = obsv.OName is MsgType m
                    && (m.Equals(MsgType.Warning)
                        || m.Equals(MsgType.Error)
                        || m.Equals(MsgType.Failure));
            return r;
        }
        public static bool IsErrorOrFailure2(this BaseObsVal obsv) {
            var r = obsv.OName is MsgType m
                    && (m == MsgType.Error
                        || m == MsgType.Failure);
            return r;
        }
        public static bool IsErrorOrFailure(this BaseObsVal obsv) {
            var r = obsv.OName is MsgType m
                    && (m.Equals(MsgType.Error)
                        || m.Equals(MsgType.Failure));
            return r;
        }
        /// <summary>
        /// Equals is called on OName, so a message with a null name throws a NullReferenceException
        /// in these checks.
        /// </summary>
        public static bool IsError(this BaseObsVal obsv) => obsv.OName.Equals(MsgType.Error);
        public static bool IsFailure(this BaseObsVal obsv) => obsv.OName.Equals(MsgType.Failure);
        public static bool IsWarning(this BaseObsVal obsv) => obsv.OName.Equals(MsgType.Warning);
        public static bool IsVerbose(this BaseObsVal obsv) => obsv.OName.Equals(MsgType.Verbose);
    };
}
