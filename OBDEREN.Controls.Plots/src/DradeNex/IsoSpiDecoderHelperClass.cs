/*
 * Declares an empty public class whose only member is a parameterless constructor.
 */
namespace DradeNex
{
    public class IsoSpiDecoderHelperClass
    {
        public IsoSpiDecoderHelperClass()
        {
        }
    }
}
