namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages
{
    using System;
    using System.Collections.Generic;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// An input's legacy point number with its state.
    /// </summary>
    public class InputPoint
    {
        public InputPoint(int pointNumber, InputStatus status)
        {
            PointNumber = pointNumber;
            Status = status;
        }

        public int PointNumber { get; private set; }

        public InputStatus Status { get; private set; }
    }

    /// <summary>
    /// An input's legacy point number with its analog (ADC) reading.
    /// </summary>
    public class AnalogInputPoint
    {
        public AnalogInputPoint(int pointNumber, int adcValue)
        {
            PointNumber = pointNumber;
            AdcValue = adcValue;
        }

        public int PointNumber { get; private set; }

        public int AdcValue { get; private set; }
    }

    /// <summary>
    /// A run of at most maxPerPart consecutive values and the point number of its first value, so
    /// that many points can be sent in several messages.
    /// </summary>
    public class MessageGenericPart<T>
    {
        MessageGenericPart(int startingPoint, T[] data)
        {
            StartingPoint = startingPoint;
            Data = data;
        }

        public int StartingPoint { get; private set; }

        public T[] Data { get; private set; }

        /// <summary>
        /// Splits data into parts of at most maxPerPart values, the first starting at
        /// startingPoint; e.g. 124 values in parts of 50 give parts at 0, 50 and 100. No data
        /// gives no part.
        /// </summary>
        public static IEnumerable<MessageGenericPart<T>> GetPart(int startingPoint, T[] data, int maxPerPart)
        {
            for (int index = 0; data != null && index < data.Length; index += maxPerPart)
            {
                T[] part = new T[Math.Min(maxPerPart, data.Length - index)];
                Array.Copy(data, index, part, 0, part.Length);
                yield return new MessageGenericPart<T>(startingPoint + index, part);
            }
        }
    }
}
