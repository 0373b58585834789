using System;

namespace Contracts
{
    /// <summary>
    /// Диапазон значений, тип значения:  double
    /// </summary>
    [Serializable]
    public class Range:IAbleToGroup
    {     
        /// <summary>
        /// Null means the range holds no value.
        /// </summary>
        private double? _value;

        public double Min { get; private set; }
        public double Max { get; private set; }
        /// <summary>
        /// Значение в диапазоне, может быть null, если не имеет значения
        /// </summary>
        public double? Value { 
            get { return _value; } 
            // Null compares false with both bounds, so null is always accepted. Any other value
            // must lie within [Min, Max], bounds included.
            set { if ((value > Max) || (value < Min)) throw new ArgumentOutOfRangeException("Value"); _value = value; } 
        }

        public Range(double? value, double min, double max)
        {
            Min = min;
            Max = max;
            // Min and Max are assigned before this check so the Value setter can compare against
            // them.
            if (max < min) throw new ArgumentOutOfRangeException("Max");
            Value = value;
        }

        #region IAbleToGroup Members

        /// <summary>
        /// Объединяет два диапазона и их значения, в случае если соединить нельзя пересечение, 
        /// возвращает null
        /// </summary>
        /// <param name="another">Второй диапазон</param>
        /// <returns></returns>
        public IAbleToGroup GroupWith(IAbleToGroup another)
        {
            // Если не является потомком Range, то соединить диапазоны не получится
            if (!(another is Range)) return null;
            // The result is the intersection. Groups [0,10] and [5,20] give [5,10].
            Range anotherRange = (Range)another;

            // Находим границы пересечения диапазонов
            double min = Min < anotherRange.Min ? anotherRange.Min : Min;
            double max = Max > anotherRange.Max ? anotherRange.Max : Max;
            // Значение, если одинаковые, иначе null
            // The value survives only when both values are equal. Two nulls also count as equal.
            double? value = Value==anotherRange.Value ? Value : null;

            // Если диапазоны пересекаются, пересечение не пустое, то записываем его, иначе null
            if (min <= max) return new Range(value, min, max);
            // Disjoint ranges give no result. Ranges that touch at one point give a zero-width
            // range.
            return null;
        }

        #endregion

        /// <summary>
        /// Prints the value only. For a null value the result is an empty string.
        /// </summary>
        public override string ToString()
        {
            return _value.ToString();
        }
    }
}
