namespace OBDEREN.Common.Utils
{
    /// <summary>
    /// CmdOk defaults to false, so a result counts as failed until something sets it.
    /// </summary>
    public abstract class TaggedObject
    {
        public object Tag;
        public object TagTag;
        public bool CmdOk;
    }

    /// <summary>
    /// For false commands and other false returns where object is not settable.
    /// </summary>
    public class FalseTaggedObject : TaggedObject
    {
        public FalseTaggedObject()
        {
            CmdOk = false;
        }
    }
}
