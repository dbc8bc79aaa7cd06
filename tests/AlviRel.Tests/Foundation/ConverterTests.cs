// The value converters as the views bind them (settings as in the views' XAML).
using System.Collections.Generic;
using System.Globalization;
using AlviRel.Model.Converter;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.Foundation
{
    public class ConverterTests
    {
        public static IEnumerable<object[]> Cases()
        {
            var inverter = new BoolInverter();
            var opacity = new BooleanToDoubleConverter { TrueValue = 1, FalseValue = 0.5 };
            var rowHeight = new BooleanToIntConverter { TrueInt = 80, FalseInt = 0 };
            var duration = new DoubleToDurationStringConverter();
            var nowPlaying = new GreenWhiteBooleanConverter();
            var objectVisible = new ObjectVisibilityConverter();
            var stringVisible = new StringVisibilityConverter();

            yield return new object[] { inverter, true, false };
            yield return new object[] { inverter, false, true };
            yield return new object[] { opacity, true, 1.0 };
            yield return new object[] { opacity, false, 0.5 };
            yield return new object[] { rowHeight, true, 80 };
            yield return new object[] { rowHeight, null, 0 };
            yield return new object[] { duration, 65.7, "1:05" };
            yield return new object[] { duration, 3725.0, "1:02:05" };
            yield return new object[] { duration, null, "0:00" };
            yield return new object[] { nowPlaying, true, Color.FromHex("#00FFC0") };
            yield return new object[] { nowPlaying, false, Color.White };
            yield return new object[] { objectVisible, new object(), true };
            yield return new object[] { objectVisible, null, false };
            yield return new object[] { stringVisible, "Subtitle", true };
            yield return new object[] { stringVisible, "", false };
            yield return new object[] { stringVisible, null, false };
        }

        [Theory]
        [MemberData(nameof(Cases))]
        public void ConvertsTheBoundValue(IValueConverter converter, object value, object expected)
        {
            Assert.Equal(expected, converter.Convert(value, typeof(object), null, CultureInfo.InvariantCulture));
        }
    }
}
