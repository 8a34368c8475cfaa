using System;

namespace AvSrvEngine
{
    public interface IAvOptions
    {
        /// <summary>
        /// Minutes between two updates of the definitions; 0 or less for none.
        /// </summary>
        int DefinitionsUpdateInterval { get; }

        DateTime UpdateDate { get; set; }

        UpdateResult LastUpdateResult { get; set; }
    }
}
