namespace Sony.RaldaVo
{
    // A message sent to the recipients of a settings object when a value changes.
    public interface IMessage
    {
    }

    public interface IMessageRecipient
    {
        /// <summary>
        /// Settings calls this only after a stored value really changes.
        /// </summary>
        void ReceiveMessage(IMessage msg);
    }
}
