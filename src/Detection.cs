namespace TrYama
{
    internal enum PatchState { NotInstalled, Disabled, Installed }

    // Install.Detect'in sonucu: oyun klasörü, mağaza, yamanın durumu ve kullanıcıya gösterilen ileti.
    internal class Detection
    {
        public string Root, Message, Store;
        public PatchState State;
        public bool NeedsUpdate, Ok;
    }
}
