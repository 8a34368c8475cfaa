/*
 * Returns a new options instance on each call, without caching.
 */
using AvSrvEngine;

namespace UpdaterSvc
{
    public class AvOptionsFactory
    {
        public static IAvOptions Create()
        {
            return new AvOptions();
        }
    }
}
