/*
 * Two-dimensional coordinate that can be built from text of the form "(x,y)" and written back in
 * that same form by ToString, so the two round-trip.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CloudantService.Domain.Model
{
    public class Point
    {
        public double X { get; set; }

        public double Y { get; set; }

        public Point()
        {
        }

        public Point(string strPoint)
        {
            Parse(strPoint);
        }

        /// <summary>
        /// Strips every parenthesis, then requires exactly one comma: "(1.5,-2.25)" becomes X 1.5
        /// and Y -2.25; with no comma or more than one comma, X and Y keep their default of 0.
        /// </summary>
        private void Parse(string strPoint)
        {
            if (strPoint.Contains(')'))
            {
                strPoint = strPoint.Replace(")", string.Empty);
            }
            if (strPoint.Contains('('))
            {
                strPoint = strPoint.Replace("(", string.Empty);
            }
            NumberFormatInfo numberFormatInfo = new NumberFormatInfo();
            numberFormatInfo.NumberDecimalSeparator = ".";
            numberFormatInfo.NumberGroupSeparator = ",";
            if (strPoint != null && strPoint.Contains(","))
            {
                string[] array = strPoint.Split(',');
                if (array.Count() == 2)
                {
                    X = Convert.ToDouble(array[0], numberFormatInfo);
                    Y = Convert.ToDouble(array[1], numberFormatInfo);
                }
            }
        }

        public override string ToString()
        {
            // Written with '.' as the decimal separator in every culture, so Parse reads it back.
            return FormattableString.Invariant($"({X},{Y})");
        }
    }
}
