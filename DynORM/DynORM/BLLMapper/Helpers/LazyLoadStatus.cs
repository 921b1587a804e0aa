using DynORM.Interfaces;

namespace DynORM.BLLMapper.Helpers
{
    /// <summary>
    /// This class takes care of the lazy load status for BLL objects.
    /// If the specified object type does not implement BLLSuperType, then
    /// status gets always the same: loaded.
    /// </summary>
    public class LazyLoadStatus
    {
        /// <summary>
        /// Marks as ghost.
        /// Object is created (has an ID) but contents are not loaded (only PKs).
        /// </summary>
        /// <param name="bllObj">BLL object to mark.</param>
        public static void MarkAsGhost(object bllObj)
        {
            // Only BLLSuperType objects keep a lazy-load status; any other object, or null, is
            // left untouched.
            if (bllObj is BLLSuperType)
                ((BLLSuperType) bllObj).MarkAsGhost();
        }


        /// <summary>
        /// Marks as loading (in-process of reading from database).
        /// </summary>
        /// <param name="bllObj">BLL object that is being loaded.</param>
        public static void MarkAsLoading(object bllObj)
        {
            // Same type test as MarkAsGhost: this is a no-op for objects that cannot record a
            // status.
            if (bllObj is BLLSuperType)
                ((BLLSuperType) bllObj).MarkAsLoading();
        }


        /// <summary>
        /// Marks the BLL object as loaded (a loading thread is finished).
        /// </summary>
        /// <param name="bllObj">BLL object mapped in which is finished loading.</param>
        public static void MarkAsLoaded(object bllObj)
        {
            // Calling this when loading ends keeps IsLoading from staying true for that object.
            if (bllObj is BLLSuperType)
                ((BLLSuperType) bllObj).MarkAsLoaded();
        }


        /// <summary>
        /// Checks if BLL object is loaded (not a ghost, not loading).
        /// </summary>
        /// <param name="bllObj">BLL object to check if loaded.</param>
        /// <returns>TRUE: it is loaded.</returns>
        public static bool IsLoaded(object bllObj)
        {
            // The status comes from the object itself, so this helper keeps no state of its own.
            if (bllObj is BLLSuperType)
                return ((BLLSuperType) bllObj).IsLoaded;

            // Objects without lazy-load support are always reported as loaded, so callers never
            // try to load them further.
            return true;
        }


        /// <summary>
        /// Checks if BLL object is loading.
        /// i.e., a thread is loading but it has not finished.
        /// </summary>
        /// <param name="bllObj">BLL object to check if is loading.</param>
        /// <returns>TRUE: it is loading.</returns>
        public static bool IsLoading(object bllObj)
        {
            if (bllObj is BLLSuperType)
                return ((BLLSuperType) bllObj).IsLoading;

            // Objects without lazy-load support are never reported as loading.
            return false;
        }


        /// <summary>
        /// Checks if the specified BLL object is a ghost (created with PK, but non-PK fields not loaded yet) or is loading.
        /// </summary>
        /// <param name="bllObj">BLL object to check if it is a ghost or loading.</param>
        /// <returns>TRUE: it is a ghost or loading.</returns>
        public static bool IsGhostOrLoading(object bllObj)
        {
            // True in either state, so one test tells whether the non-PK fields can be read yet.
            if (bllObj is BLLSuperType)
                return ((BLLSuperType) bllObj).IsGhost || ((BLLSuperType) bllObj).IsLoading;

            // False for objects without lazy-load support, which agrees with IsLoaded returning
            // true for them.
            return false;
        }
    }
}
