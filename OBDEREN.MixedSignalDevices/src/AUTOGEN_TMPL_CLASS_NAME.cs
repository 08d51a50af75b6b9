/*
 * Declares the placeholder values that the template's register tables refer to by name.
 */
namespace OBDEREN.MixedSignalDevices
{
    public partial class AUTOGEN_TMPL_CLASS_NAME
    {
        private static byte AUTOGEN_TMPL_REGINFO_DEFAULT;
        private static byte AUTOGEN_TMPL_REGINFO_ATOMSIZE;
        private static double AUTOGEN_TMPL_REGINFO_ATOMLSB;
       }
}
