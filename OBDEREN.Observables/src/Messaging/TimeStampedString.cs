using System;

namespace OBDEREN.Observables.Messaging {
    /// <summary>
    /// A value with a fixed timestamp and no sender, named by its own text; used as a placeholder
    /// until a real observation arrives.
    /// </summary>
    public class TimeStampedString : BaseObsVal {
        private readonly DateTime _timeStamp;
        private readonly object _val;
        public TimeStampedString(DateTime timeStamp, object value) {
            _timeStamp = timeStamp;
            _val = value;
        }
        public override object OName => "" + _val;
        public override object OVal => _val;
        public override Type SenderBaseType => typeof(TimeStampedString);
        public override Type SenderType => typeof(TimeStampedString);
        public override Type ValType => _val.GetType();
        public override Type NameType => typeof(string);
        public override DateTime Timestamp => _timeStamp;
        public override string ToString() => ToString(StringFormat.TimeStamp);
        public override string ToString(StringFormat format) {
            string str = "" + _val;
            if (format.HasFlag(StringFormat.TimeStamp)) {
                str = _timeStamp.ToString("HH:mm:ss.fff") + StringSeparator + str;
            }
            return str;
        }
    }
}
