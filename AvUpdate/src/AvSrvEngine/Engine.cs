/*
 * Exposes LabelSetup.LabelName as the engine's display name.
 */
using Setup;

namespace AvSrvEngine
{
    public static class Engine
    {
        public static string DisplayName
        {
            get { return LabelSetup.LabelName; }
        }
    }
}
