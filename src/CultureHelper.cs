/*
 * Returns a new instance of the generated resources class on each call.
 */
using LormeLix.Properties;

namespace LormeLix
{
    public class CultureHelper
    {
        public CultureHelper()
        {

        }

        public Resources GetResourceInstance()
        {
            return new Resources();
        }

    }
}
