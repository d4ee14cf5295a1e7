/*
 * SealDecision carries a SealAction plus flags, a Consume count and a Message; its default is
 * PassThrough with nothing consumed.
 */
namespace ZaltaVel.Logic
{
    public enum SealAction
    {
        PassThrough,
        Unseal,
        AlreadyBroken,
        WrongSide
    }

    public struct SealDecision
    {
        public SealAction Action;
        public bool Handled;
        public int Consume;
        public bool WriteUnsealed;
        public string Message;
    }
}
