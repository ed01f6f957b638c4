namespace PrisaDex.Zalsalix
{
    public interface IPacketLogger
    {
        /// <summary>
        /// Logs each packet by direction.
        /// </summary>
        void LogIncomingPacket(Packet packet);

        void LogOutgoingPacket(Packet packet);
    }
}
