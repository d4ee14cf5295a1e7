namespace ZaltaVel.Logic.Perf101
{
    // P-VAMP-101: how a scan reads one object: its prefab hash, and whether it is still valid.
    public interface IPrefabAccess101<T>
    {
        int Prefab(T o);
        bool Valid(T o);
    }
}
