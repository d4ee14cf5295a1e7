namespace ZaltaVel.Logic.Village55
{
    /// <summary>A caravan world with pack animals that follow their leader and drop their goods.</summary>
    public interface IPackWorld55
    {
        bool PackAt(string id, out float x, out float z);
        void SetLead(string packId, string leaderId);
        void DropGoods(float x, float z, string item, int count);
    }
}
