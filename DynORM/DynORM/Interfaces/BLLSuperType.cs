namespace DynORM.Interfaces
{
    /// <summary>
    /// Base of business classes that load lazily: a ghost holds its own row only, a loading one is
    /// having its relations read, a loaded one has them. A new object is loaded.
    /// </summary>
    public abstract class BLLSuperType
    {
        private enum LoadStatus
        {
            Ghost,
            Loading,
            Loaded
        }

        private LoadStatus status = LoadStatus.Loaded;

        public bool IsGhost { get { return status == LoadStatus.Ghost; } }
        public bool IsLoading { get { return status == LoadStatus.Loading; } }
        public bool IsLoaded { get { return status == LoadStatus.Loaded; } }

        public void MarkAsGhost() { status = LoadStatus.Ghost; }
        public void MarkAsLoading() { status = LoadStatus.Loading; }
        public void MarkAsLoaded() { status = LoadStatus.Loaded; }
    }
}
