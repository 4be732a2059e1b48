namespace DrabeMex.Domain
{
    /// <summary>
    /// A message received on a subscribed address.
    /// </summary>
    public class MsgPublishEventArgs
    {
        public string Address { get; }
        public byte[] Message { get; }

        public MsgPublishEventArgs(string address, byte[] message)
        {
            Address = address;
            Message = message;
        }
    }
}
