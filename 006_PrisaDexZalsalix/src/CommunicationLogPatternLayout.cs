using log4net.Layout;

namespace PrisaDex.Zalsalix
{
    public class CommunicationLogPatternLayout : PatternLayout
    {
        public override string Header
        {
            // Makes every new log file begin with the packet header text, so each file can be read
            // without the others.
            get { return PacketStream.HeaderText + "\r\n"; }
        }
    }
}
