using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>One line as it arrived from the controller, still encrypted.</summary>
    public class Line
    {
        public Line(string text, DateTime dataReceivedDateTime, int numberOfCharsReadInLowLevelBuffer)
        {
            Text = text;
            DataReceivedDateTime = dataReceivedDateTime;
            NumberOfCharsReadInLowLevelBuffer = numberOfCharsReadInLowLevelBuffer;
        }

        public string Text { get; }

        public DateTime DataReceivedDateTime { get; }

        /// <summary>How many characters the read that brought this line took from the port's buffer.</summary>
        public int NumberOfCharsReadInLowLevelBuffer { get; }
    }
}
