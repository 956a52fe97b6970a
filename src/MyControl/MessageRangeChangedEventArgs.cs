/*
 * Carries a LabelRange selection's start and end positions to handlers of the range-changed event.
 */
using System;

namespace MyControl
{
    /// <summary>
    /// LabelRange 的选区改变：起止位置，单位与 LabelRange.Range 相同
    /// </summary>
    public class MessageRangeChangedEventArgs : EventArgs
    {
        public double start_per;
        public double end_per;
        public MessageRangeChangedEventArgs(double start_per, double end_per)
        {
            this.start_per = start_per;
            this.end_per = end_per;
        }
    }
}
