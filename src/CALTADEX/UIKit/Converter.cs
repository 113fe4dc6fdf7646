using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using System.Globalization;
using System.Reflection;

namespace CALTADEX.UIKit
{
    #region Converter

    /// <summary>
    /// Static container for commonly-used TLValueConverter (e.g. Visibility values). These can be referenced
    /// form WPF XAML directly without declaring a resource instance in the WPF resource dictionary.
    /// </summary>
    public static class Converter
    {
        // Returns hidden or collapsed...
        private static Visibility negativeVis(object param)
        {
            if (param == null) return Visibility.Collapsed;
            else if (param is string)
            {
                // Only "hidden" or "hide" (any letter case) map to Hidden. Any other string, and
                // any non-string parameter, fall through to Collapsed.
                if (((string)param).ToLower() == "hidden" || ((string)param).ToLower() == "hide")
                {
                    return Visibility.Hidden;
                }
            }
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Helper for converting various ranges of data in TLValueConverters
        /// </summary>
        /// <param name="param"></param>
        /// <param name="defaultval"></param>
        /// <returns></returns>
        private static double valueAsDouble(object param, double defaultval = 0)
        {
            if (param == null) return defaultval;
            else if (param is int) return (int)param;
            else if (param is float) return (float)param;
            else if (param is double) return (double)param;
            else if (param is string) { double a; return (double.TryParse((string)param, out a)) ? a : defaultval; }

            double b;
            return double.TryParse(param.ToString(), out b) ? b : defaultval;
        }

        /// <summary>
        /// Formats the obj argument as a number with the number of decimal digits given by param.
        /// Null and negative values are shown as "-", NaN as "---".
        /// </summary>
        public static readonly TLValueConverter NumberValueConverter = new TLValueConverter((obj, param) =>
        {
            // The culture's NumberFormatInfo is cloned so that changing the NaN symbol and the
            // digit count leaves the shared culture object untouched. The clone is also writable
            // where the original may be read-only.
            var format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            format.NaNSymbol = "---";
            // The parameter must convert to an int, so "2" means two decimals. A null parameter
            // converts to 0, which gives no decimals.
            format.NumberDecimalDigits = Convert.ToInt32(param, CultureInfo.CurrentCulture);

            // The "N{digits}" format string is built with the invariant culture, so the digit
            // count itself is never written with localized digits.
            var frmt = string.Format(CultureInfo.InvariantCulture, "N{0}", format.NumberDecimalDigits);
            // The bound value must be a boxed double, because an int or a string makes the
            // unboxing cast throw. Negative values show "-". NaN is not less than zero, so it
            // reaches ToString and prints the "---" NaN symbol. For example, 1234.5 with a
            // parameter of 2 gives "1,234.50" under an en-US culture.
            return (obj != null) ? (((double)obj < 0) ? "-" :((double)obj).ToString(frmt, format)) : "-";
        });

        /// <summary>
        /// ZeroVisible turns an int into Visible if it is the value 0 (or null), otherwise Collapsed/Hidden...
        /// </summary>
        public static readonly TLValueConverter ZeroVisible = new TLValueConverter((obj, param) =>
        {
            // A null value, or any int of 0 or below, is Visible. Only values above zero hide. The
            // value must be a boxed int.
            return (obj != null) ? ((int)obj > 0 ? negativeVis(param)  : Visibility.Visible) : Visibility.Visible;
        });

        /// <summary>
        /// ZeroInvisible turns an int into Collapsed/Hidden if it is the value 0 (or null), otherwise Visible...
        /// </summary>
        public static TLValueConverter ZeroInvisible = new TLValueConverter((obj, param ) =>
        {
            // Null and 0 hide. Negative ints stay Visible.
            return (obj == null) ?
                    negativeVis(param) :
                    ((int)obj == 0) ? negativeVis(param) : Visibility.Visible;
        });

        public static TLValueConverter IsGreaterThanZero = new TLValueConverter((obj, param) =>
        {
            // Only boxed int, double and float are compared. Long, decimal and strings return
            // false.
            if (obj == null) return false;
            else if (obj is int) return (int)obj > 0;
            else if (obj is double) return (double)obj > 0;
            else if (obj is float) return (float)obj > 0;
            return false;
        });

        /// <summary>
        /// EmptyTrue returns true if...
        /// 1) if the argument is null
        /// 2) the argument is a string of length zero
        /// 3) if the argument is a collection/ICollection/IList with Count property and the Count is 0...
        /// all other cases return false.
        /// </summary>
        public static TLValueConverter EmptyTrue = new TLValueConverter((o, p) =>
        {
            if (o == null) return true;
            else if (o is string) return ((string)o).Length == 0;
            else
            {
                // This looks up a public property named Count by reflection. Its value must be an
                // int, or the cast below throws.
                var pinfo = o.GetType().GetProperty("Count");
                if (pinfo != null)
                {
                    return ((int)pinfo.GetValue(o, null)) == 0;
                }
            }
            // Objects with no Count property count as not empty.
            return false;
        });

        /// <summary>
        /// EmptyFalse returns false if...
        /// 1) the argument is a string of length zero 
        /// 2) if the argument is an object and it has a  Count property and if Count is equal to 0
        /// 3) the argument is an object without a Count property
        /// a null argument returns true.
        /// </summary>
        public static TLValueConverter EmptyFalse = new TLValueConverter((o, p) =>
        {
            // Unlike EmptyTrue, a null value also returns true here.
            if (o == null) return true;
            else if (o is string) return ((string)o).Length != 0;
            else
            {
                var pinfo = o.GetType().GetProperty("Count");
                if (pinfo != null)
                {
                    return ((int)pinfo.GetValue(o, null)) != 0;
                }
            }
            // Objects with no Count property return false.
            return false;
        });

        /// <summary>
        /// EmptyStringVisible will return Visible if the argument is null or if it is a string with length 0.
        /// All other cases will Collapse.
        /// </summary>
        public static TLValueConverter EmptyStringVisible = new TLValueConverter((obj, param) =>
        {
            if (obj == null || (!(obj is string))) return Visibility.Visible;
            return ((string)obj).Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        });

        /// <summary>
        /// EmptyStringInvisible will return Visible if the argument is a string with length more than 0 
        /// All other cases will return Collapsed...
        /// </summary>
        public static TLValueConverter EmptyStringInvisible = new TLValueConverter((obj, param) =>
        {
            if (obj == null || (!(obj is string))) return Visibility.Collapsed;
            return ((string)obj).Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        });

        /// <summary>
        /// EmptyCollectionVisible returns Collapsed if the argument is a collection or array with elements...
        /// all other cases return Visible...
        /// </summary>
        public static TLValueConverter EmptyCollectionVisible = new TLValueConverter((obj, param) =>
        {
            if (obj == null) return Visibility.Visible;
            else if (obj is System.Collections.IEnumerable)
            {
                var len = 0;
                // This walks the whole sequence to count it, so the cost grows with the number of
                // items. Strings and arrays also implement IEnumerable and are counted here: an
                // empty string gives Visible.
                var f = ((System.Collections.IEnumerable)obj).GetEnumerator();

                while (f.MoveNext()) len++;

                return (len == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (obj is System.Array) return ((System.Array)obj).Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Values that cannot be enumerated count as empty.
            return Visibility.Visible;

        });

        /// <summary>
        /// EmptyCollectionInvisible returns Visible if the argument is a collection or array with elements...
        /// all other cases (null, empty, not a collection) will return Collapsed...
        /// </summary>
        public static TLValueConverter EmptyCollectionInvisible = new TLValueConverter((obj, param) =>
        {
            if (obj == null) return Visibility.Collapsed;
            else if (obj is System.Collections.IEnumerable)
            {
                var len = 0;
                // Strings and arrays are counted here too, because they implement IEnumerable.
                var f = ((System.Collections.IEnumerable)obj).GetEnumerator();

                while (f.MoveNext()) len++;

                return (len == 0) ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (obj is System.Array) return ((System.Array)obj).Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Values that cannot be enumerated are treated as empty and collapse.
            return Visibility.Collapsed;
        }); 

        /// <summary>
        /// GreaterThanOneInvisible
        /// </summary>
        public static TLValueConverter GreaterThanOneInvisible = new TLValueConverter((obj, param) =>
        {
            // Null hides. Values above 1 hide, and values of 1 or below show.
            return (obj != null) ? ((int)obj > 1 ? negativeVis(param) : Visibility.Visible) : negativeVis(param);
        });

        /// <summary>
        /// GreaterThanOneVisible
        /// </summary>
        public static TLValueConverter GreaterThanOneVisible = new TLValueConverter((obj, param) =>
        {
            // Null hides. Only values above 1 show.
            return (obj != null) ? ((int)obj > 1 ? Visibility.Visible : negativeVis(param)) : negativeVis(param);
        });


        /// <summary>
        /// NullVisible converter turns the argument into a Visiblity value. If the argument is 
        /// null, then it will be returned as Visible with all other cases returning Collapsed
        /// (or Hidden, if the param is "hidden" or "hide").
        /// </summary>
        public static TLValueConverter NullVisible = new TLValueConverter((obj, param) =>
        {
            return (obj == null) ? Visibility.Visible : negativeVis(param);
        });

        /// <summary>
        /// NullInvisible converter turns the argument into a Visiblity value. If the argument is 
        /// null, then it will be returned as Collapsed (or Hidden, if the param is "hidden" or "hide")
        /// with all other cases returning Visible...
        /// </summary>
        public static TLValueConverter NullInvisible = new TLValueConverter((obj, param) =>
        {
            return (obj == null) ? negativeVis(param) : Visibility.Visible;
        });

        /// <summary>
        /// NullFalse converter returns TRUE if the argument is not null, 
        /// otherwise it returns false
        /// </summary>
        public static TLValueConverter NullFalse = new TLValueConverter((obj, param) =>
        {
            return (obj != null) ? true : false;
        });

        /// <summary>
        /// NullTrue converter returns TRUE if the argument is null 
        /// otherwise it returns false
        /// </summary>
        public static TLValueConverter NullTrue = new TLValueConverter((obj, param) =>
        {
            return (obj == null) ? true : false;
        });

        /// <summary>
        /// TrueVisible converter turns the argument into a Visiblity value. If the argument is a bool, 
        /// then it will be returned as Visible if the bool was true, and otherwise it will be Collapsed...
        /// </summary>
        public static TLValueConverter TrueVisible = new TLValueConverter((obj, param) =>
        {
            // The bound value must be a boxed bool or null. Null is treated like false.
            return (obj == null) ? negativeVis(param) : ((bool)obj ? Visibility.Visible : negativeVis(param));
        });

        /// <summary>
        /// TrueInvisible converter turns the argument into a Visiblity value. If the argument is a bool, 
        /// then it will be returned as Collapsed if the bool was true, and otherwise it will be Visible...
        /// </summary>
        public static TLValueConverter TrueInvisible = new TLValueConverter((obj, param) =>
        {
            return (obj == null) ? negativeVis(param) : ((bool)obj ? negativeVis(param) : Visibility.Visible);
        });

        /// <summary>
        /// FalseVisible converter turns the argument into a Visiblity value. If the argument is a bool, 
        /// then it will be returned as Visible if the bool was false, and otherwise it will be Collapsed...
        /// </summary>
        public static TLValueConverter FalseVisible = new TLValueConverter((obj, param) =>
        {
            return (obj == null) ? negativeVis(param) : ((bool)obj ? negativeVis(param) : Visibility.Visible);
        });

        /// <summary>
        /// FalseInvisible converter turns the argument into a Visiblity value. If the argument is a bool, 
        /// then it will be returned as Collapsed if the bool was false, and otherwise it will be Visible...
        /// </summary>
        public static TLValueConverter FalseInvisible = new TLValueConverter((obj, param) =>
        {
            return (obj == null) ? negativeVis(param) : ((bool)obj ? Visibility.Visible : negativeVis(param));
        });

        /// <summary>
        /// FalseHidden converter turns the argument into a Visiblity value. If the argument is a bool, 
        /// then it will be returned as Visible if the bool was true, and otherwise it will be Hidden...
        /// </summary>
        public static TLValueConverter FalseHidden = new TLValueConverter((obj, param) =>
        {
            // Null is treated like true. False always gives Hidden, whatever the parameter.
            return (obj == null) ? Visibility.Visible : ((bool)obj ? Visibility.Visible : Visibility.Hidden);
        });

        /// <summary>
        /// TrueHidden converter turns the argument into a Visiblity value. If the argument is a bool, 
        /// then it will be returned as Hidden if the bool was true, and otherwise it will be Visible...
        /// </summary>
        public static TLValueConverter TrueHidden = new TLValueConverter((obj, param) =>
        {
            // Null is treated like true and gives Hidden.
            return (obj == null) ? Visibility.Hidden : ((bool)obj ? Visibility.Hidden : Visibility.Visible);
        });


        /// <summary>
        /// Negative returns a double or int values in their negative form.
        /// </summary>
        public static TLValueConverter Negative = new TLValueConverter((obj, param) =>
        {
            // The result keeps the input's type. Anything other than double or int, including
            // float and null, yields the int 0.
            return obj is double ? -((double)obj) : obj is int ? -((int)obj) :  0;
        });

        /// <summary>
        /// Helper converter that does an Equals() on the bound value with the given param and returns true or false..
        /// </summary>
        public static TLValueConverter EqualsParam = new TLValueConverter((obj, param) =>
        {
            // Equals on boxed values compares the type too. A bound int 1 against the string
            // parameter "1" coming from XAML gives false.
            return (obj != null && param != null) ? obj.Equals(param) : false;
        });

        /// <summary>
        /// Given obj and param, returns Visibility.Visible if obj.Equals(param), and Visibility.Collapsed if it does not...
        /// </summary>
        public static TLValueConverter EqualsParamVisible = new TLValueConverter((obj, param) =>
        {
            // Equals compares the type as well as the value. A bound int never equals a string
            // parameter written in XAML.
            if (obj == null || param == null) return Visibility.Collapsed;
            return obj.Equals(param) ? Visibility.Visible :Visibility.Collapsed;
        });

        /// <summary>
        /// MinusOne simply converts an integer or double into a value of one less than the current value...
        /// WARN: there is no checking if this leads to a difficult thing (e.g. -1 index or something) so be careful
        /// if you use this as you are binding it...
        /// </summary>
        public static TLValueConverter MinusOne = new TLValueConverter((obj, param) =>
        {
            // The result keeps the input's type. For an int the subtraction is unchecked, so
            // int.MinValue wraps around.
            if (obj is int) return (int)obj-1;
            if (obj is double) return (double)obj-1;
            throw new NotSupportedException("only int and double coded for...add more as needed");
        });

        /// <summary>
        /// NegativeHalved returns the bound int or double value divided by -2, i.e. shifted
        /// left/up by half of its value
        /// </summary>
        public static TLValueConverter NegativeHalved = new TLValueConverter((obj, param) =>
        {
            int frac = -2;

            // Integer division truncates toward zero, so 5 gives -2, while the double 5.0 gives
            // -2.5.
            if (obj is int) return (int)obj / frac;
            if (obj is double) return (double)obj / frac;
            throw new NotSupportedException("only int and double coded for...add more as needed");
        });

        /// <summary>
        /// MultiplyAll converter returns the mathematical product of all integer, double, float, and short
        /// arguments provided
        /// </summary>
        public static TLMultiValueConverter MultiplyAll = new TLMultiValueConverter((objs, param) =>
        {
            // The running product starts at 1. Nulls, strings and unlisted types are skipped, so
            // an empty or entirely non-numeric input yields 1.0.
            double running = 1.0;
            foreach (var obj in objs)
            {
                if (obj is double) running *= (double)obj;
                else if (obj is float) running *= (float)obj;
                else if (obj is int) running *= (int)obj;
                else if (obj is short) running *= (short)obj;
                else if (obj is byte) running *= (byte)obj;
                else if (obj is long) running *= (long)obj;
            }
            return running;
        });


        /// <summary>
        /// Multiply takes two arguments, and if both can be converted into double representations (NO REALLY IT TRIES), then all is well.
        /// </summary>
        public static TLValueConverter Multiply = new TLValueConverter((obj, param) =>
        {
            // A missing or unparseable parameter defaults to 1, which leaves the value unchanged.
            // An unparseable value defaults to 0. For example, 10 with the parameter "1.5" gives
            // 15.
            var ud = valueAsDouble(param, 1);
            var od = valueAsDouble(obj, 0);
            return (ud * od);
        });

        /// <summary>
        /// Add takes two arguments, and if both can be converted into double representations (NO REALLY IT TRIES), then all is well. Returns the math
        /// sum of the two. This is often useful for Style bindings in conjunction with things like the FontSize value or whatever...
        /// </summary>
        public static TLValueConverter Add = new TLValueConverter((obj, param) =>
        {
            // A missing or unparseable parameter defaults to 0, which leaves the value unchanged.
            // For example, 12 with the parameter "2" gives 14.
            var ud = valueAsDouble(param, 0);
            var od = valueAsDouble(obj, 0);
            return (ud + od);
        });

        /// <summary>
        /// Given Param as a value and the other value, when the bound value is greater, the result is visible (e.g. 
        /// obj.value > obj.param)...example would be 20 on the left/value, and the argument on the right could be set to 19,
        /// yielding Visibility.Visible...whereas 20 > 21 would yield Visibility.Collapsed...
        /// </summary>
        public static TLValueConverter GreaterThanParameterVisible = new TLValueConverter((obj, param) =>
        {
            // Both sides default to 0, so when both are missing or unparseable the result is 0 >
            // 0, which is Collapsed.
            var lhs = valueAsDouble(obj, 0);
            var rhs = valueAsDouble(param, 0);
            return lhs > rhs ? Visibility.Visible : Visibility.Collapsed;
        });

        /// <summary>
        /// ColorToSolidBrush takes the incoming color and returns a SolidColorBrush object based on that color. You can optionally
        /// provide a parameter which is considered to be the Alpha value of the brush e.g. 0.8 will yield a partially transparent brush 
        /// </summary>
        public static TLValueConverter ColorToSolidColorBrush = new TLValueConverter((obj, param) =>
        {
            var pb = 1.0;
            // A string that fails to parse sets pb to 0 inside TryParse, so pb is reset to fully
            // opaque.
            if (param is double) pb = (double)param;
            else if (param is string && !double.TryParse(param as string, out pb)) pb = 1.0;
            
            // The parameter is an opacity fraction from 0 to 1, and the cast truncates. For
            // example, 0.8 * 255 = 204.
            var alpha = (byte)(pb * 255.0);

            if (obj is System.Windows.Media.Color)
            {
                var w = (System.Windows.Media.Color)obj;
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, w.R, w.G, w.B));
            }
            else if (obj is System.Drawing.Color)
            {
                var w = (System.Drawing.Color)obj;
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, w.R, w.G, w.B));
            }
            else if (obj is SolidColorBrush)
            {
                var w = ((SolidColorBrush)obj).Color;
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, w.R, w.G, w.B));
            }

            // Any unsupported input yields a teal brush rather than null.
            return new SolidColorBrush(Colors.Teal);
        });

        /// <summary>
        /// ReplaceAlpha takes an incoming color and returns a modification of the incoming color with instead the alpha value given...
        /// </summary>
        public static TLValueConverter ReplaceAlpha = new TLValueConverter((obj, param) =>
        {
            // With no parameter the colour becomes fully transparent.
            var alpha = (byte)0;                                                    // default to completely transparent
            if (param != null)
            {
                double res = 0.0;
                if (param is double) res = (double)param;
                else if (param is string) double.TryParse((string)param, out res);
                else res = 0;

                alpha = (byte)(255.0 * res);
            }
            
            if (obj is System.Windows.Media.Color)
            {
                var w = (System.Windows.Media.Color)obj;
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, w.R, w.G, w.B));
            }
            else if (obj is SolidColorBrush)
            {
                var w = ((SolidColorBrush)obj).Color;
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, w.R, w.G, w.B));
            }

            // Any other type, including System.Drawing.Color, is passed back unchanged rather than
            // turned into a brush.
            return obj;
        }); 

        /// <summary>
        /// This converter is generally for hooking up a + or - source to a text or int value -1 or 1 (using a param of 1 or -1)
        /// as the result of the conversion. That is, the conversion of - or +, respectively...
        /// </summary>
        public static TLValueConverter ConstantDouble = new TLValueConverter((_, p) =>
        {
            double dres = 0.0f;
            // The bound value is ignored. Only the parameter decides the result, and a missing or
            // unparseable parameter gives -1.0.
            if (p is double) return (double)p;
            else if ((p is string)&& double.TryParse(p as string, out dres)) return dres;
            return -1.0;
        });

        /// <summary>
        /// DoubleMultiply takes the obj parameter and if it is a double, it will multiply 
        /// it with the param parameter, returning a double.  If obj is not a double, then zero is returned.
        /// </summary>
        public static TLValueConverter DoubleMultiply = new TLValueConverter((obj, param) =>
        {
            if (obj is double)
            {
                double x = 1.0;
                if (param is double) x = (double)param;
                else if (param is string) double.TryParse((string)param, out x);

                return ((double)obj) * x;
            }
            return 0.0;
        });

        #region Multivalue converters

        /// <summary>
        /// AllTrue converter returns true only if every value is the bool true, otherwise false...
        /// </summary>
        public static TLMultiValueConverter AllTrue = new TLMultiValueConverter((objs, param) =>
        {
            foreach (var o in objs)
            {
                // Anything that is not a boxed true, including null, fails the test. An empty list
                // returns true.
                if (!(o is bool) || !((bool)o)) return false;
            }
            return true;
        });

        public static TLMultiValueConverter AllEqual = new TLMultiValueConverter((objs, param) =>
        {
            // The first value must be non-null, and every value must Equal it, which includes
            // having the same type.
            if (objs == null || objs.Count() == 0) return false;
            var f = objs.First();
            if (f == null) return false;
            foreach (var o in objs)
            {
                if (o == null || !o.Equals(f)) return false;
            }
            return true;
        });

        public static TLMultiValueConverter AllEqualFalse = new TLMultiValueConverter((objs, param) =>
        {
            if (objs == null || objs.Count() == 0) return false;
            var f = objs.First();
            // This is the inverse test: a null first value or any mismatch gives true.
            if (f == null) return true;
            foreach (var o in objs)
            {
                if (o == null || !o.Equals(f)) return true;
            }
            return false;
        });

        public static TLMultiValueConverter AllEqualVisible = new TLMultiValueConverter((objs, param) =>
        {
            if (objs == null || objs.Count() == 0) return false;
            var f = objs.First();
            // A null first value collapses the element.
            if (f == null) return Visibility.Collapsed;
            foreach (var o in objs)
            {
                if (o == null || !o.Equals(f)) return Visibility.Collapsed;
            }
            return Visibility.Visible;
        });

        /// <summary>
        /// Invert is a simple bool inversion. If the input cannot be inverted, the output is undefined if the 
        /// reverse direction is used!!!
        /// </summary>
        public static TLValueConverter Invert = new TLValueConverter((obj, param) =>
        {
            // A non-bool value gives null. The same inversion serves both directions because
            // inverting twice returns the original.
            return (obj is bool) ? (object)(!((bool)obj)) : null;
        },  (obj, param) =>
        {
            return (obj is bool) ? (object)(!((bool)obj)) : null;
        });

        /// <summary>
        /// EmptyVisible turns the argument into Visible if it is empty or null. It is meant mostly for HAsContents case,
        /// in which the parameter is a collection. The supported values are...
        /// 1) null
        /// 2) any collection type that can be IEnumerated
        /// 3) any type that is Array
        /// 4) any type that is string
        /// 
        /// other supported are ICollection, and IList: these are lesser versions of IEnumerable usually
        /// </summary>
        public static TLValueConverter EmptyVisible = new TLValueConverter((obj, param) =>
        {
            if (obj == null) return Visibility.Visible;
            else if (obj is System.Collections.IEnumerable)
            {
                var len = 0;
                // Strings are IEnumerable, so they are counted by characters in this branch.
                var e = ((System.Collections.IEnumerable)obj).GetEnumerator();
                while (e.MoveNext()) len++;
                return (len == 0) ? Visibility.Visible : negativeVis(param);
            }
            else if (obj is System.Array) return ((System.Array)obj).Length == 0 ? Visibility.Visible : negativeVis(param);
            else if (obj is string) return ((string)obj).Length == 0 ? Visibility.Visible : negativeVis(param);
            // Values that cannot be enumerated show as Visible.
            return Visibility.Visible;
        });

        /// <summary>
        /// EmptyInvisible turns the argument into Visible if it has contents, and into Collapsed (or Hidden) if it
        /// is empty or null. The supported values are...
        /// 1) null
        /// 2) any collection type that can be IEnumerated
        /// 3) any type that is Array
        /// 4) any type that is string
        /// 
        /// other supported are ICollection, and IList: these are lesser versions of IEnumerable usually
        /// </summary>
        public static TLValueConverter EmptyInvisible = new TLValueConverter((obj, param) =>
        {
            if (obj == null) return negativeVis(param);
            else if (obj is System.Collections.IEnumerable)
            {
                var len = 0;
                // Strings are counted here by characters.
                var e = ((System.Collections.IEnumerable)obj).GetEnumerator();
                while (e.MoveNext()) len++;
                return (len == 0) ? negativeVis(param) : Visibility.Visible;
            }
            else if (obj is System.Array) return ((System.Array)obj).Length == 0 ? negativeVis(param) : Visibility.Visible;
            else if (obj is string) return ((string)obj).Length == 0 ? negativeVis(param) : Visibility.Visible;
            // Values that cannot be enumerated collapse, or hide when the parameter asks for that.
            return negativeVis(param);
        });

        /// <summary>
        /// CollectionHasContents converter returns true if the bound collection has at least one element,
        /// otherwise false...
        /// </summary>
        public static TLValueConverter CollectionHasContents = new TLValueConverter((obj, param) =>
        {
            // Null and non-enumerable values give false.
            if (!(obj is System.Collections.IEnumerable)) return false;
            var eobj = obj as System.Collections.IEnumerable;
            // Only the first MoveNext is needed, so the collection is never counted in full.
            return eobj.GetEnumerator().MoveNext();
        });


        /// <summary>
        /// Given a path, this converter will extract the file name without its extension
        /// </summary>
        public static TLValueConverter ExtractFilename = new TLValueConverter((obj, param) =>
        {
            // Non-string values give null. The Path methods throw on strings that contain invalid
            // path characters.
            return !(obj is string) ? null : Path.GetFileNameWithoutExtension((string)obj);
        });

        /// <summary>
        /// Given a path, this converter will extract the directory name
        /// </summary>
        public static TLValueConverter ExtractDirectoryname = new TLValueConverter((obj, param) =>
        {
            return !(obj is string) ? null : Path.GetDirectoryName((string)obj);
        });

        /// <summary>
        /// Given a path, this converter will extract the filename extension
        /// </summary>
        public static TLValueConverter ExtractFilenameExtension = new TLValueConverter((obj, param) =>
        {
            return !(obj is string) ? null : Path.GetExtension((string)obj);
        });

        /// <summary>
        /// ZeroFalse converter returns the inverse of ZeroVisible; that is, if the bound int value is 0, 
        /// this converter will return false (or true otherwise)
        /// </summary>
        public static TLValueConverter ZeroFalse = new TLValueConverter((obj,param) =>
        {
            // Only boxed ints are handled. Other values give null rather than false.
            return (obj is int) ? (object)(((int)obj) != 0) : null;
        });
        #endregion

        /// <summary>
        /// NaNVisible converter returns Visible if the bound Double/int value is NaN, otherwise Collapsed.
        /// Values of other types return Visible.
        /// </summary>
        public static TLValueConverter NaNVisible = new TLValueConverter((obj, param) =>
        {
            return (obj is double) ? (double.IsNaN((double)obj) ? Visibility.Visible : Visibility.Collapsed) :
                    (obj is int) ? (float.IsNaN((int)obj) ? Visibility.Visible : Visibility.Collapsed) :
                    Visibility.Visible;
        });

        /// <summary>
        /// NaNInvisible converter returns Collapsed if the bound Double/int value is NaN, otherwise Visible.
        /// Values of other types return Visible.
        /// </summary>
        public static TLValueConverter NaNInvisible = new TLValueConverter((obj, param) =>
        {
            return (obj is double) ? (double.IsNaN((double)obj) ? Visibility.Collapsed : Visibility.Visible) :
                    (obj is int) ? (float.IsNaN((int)obj) ? Visibility.Collapsed : Visibility.Visible) :
                    Visibility.Visible;
        });
    }

    #endregion

    #region helper classes

    /// <summary>
    /// This is a converter of bool to Brushes. It converts bool values into one or the other
    /// assigned values...The trick here is to set true/false Brush values or bind them to dependency
    /// properties...
    /// </summary>
    public class TLBrushChooser : IValueConverter
    {
        /// <summary>
        /// Gets or sets the true brush...
        /// </summary>
        public Brush trueBrush { get; set; }

        /// <summary>
        /// Gets or sets the false brush...
        /// </summary>
        public Brush falseBrush { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null and non-bool values pick falseBrush.
            return (!(value is bool) || !((bool)value)) ? falseBrush : trueBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// This Converter encapsulates a simple or a complex (closure-based) anonymous func that can be used with the IValueConverter interface.
    /// This makes life easier, as the normal conversion involves creating a class for each possible thing that one might want to
    /// do across a binding, which makes it harder to maintain all of the little classes ... with this approach, everything is in
    /// the code behind instead... YMMV, of course...
    /// </summary>
    public class TLValueConverter : IValueConverter
    {
        private Func<object, object, object> _code;
        private Func<object, object, object> _back;

        /// <summary>
        /// The back function is optional. Without it, ConvertBack throws.
        /// </summary>
        public TLValueConverter(Func<object,object,object> code, Func<object,object,object> back = null)
        {
            _code = code;
            _back = back;
        }

        /// <summary>
        /// This leaves no conversion function, so Convert fails until Set assigns one.
        /// </summary>
        public TLValueConverter() { }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return _code(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (_back == null) throw new NotImplementedException();
            return _back(value, parameter);
        }

        /// <summary>
        /// Mutates the converter in the resource dictionary to have the new implementation...Used if an attempt to use StaticResource is made, which forces instances
        /// to be shared...
        /// </summary>
        public static void Set(ResourceDictionary resources, string key, Func<object, object, object> f)
        {
            // The key must exist and hold a TLValueConverter, or the cast throws. Every binding
            // that shares this instance picks up the new function.
            var r = (TLValueConverter)resources[key];
            r._code = f;
        }
    }

    public class TLMultiValueConverter : IMultiValueConverter
    {
        private Func<object[], object, object> _code;

        public TLMultiValueConverter(Func<object[], object, object> c)
        {
            _code = c;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return _code(values,parameter);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack always returns null, so two-way multi-bindings get nothing back.
            return null;
        }
    }

    /// <summary>
    /// Using the ManualDataTemplateSelector is a way to programatically select the Template that your DataTemplateControls will be using to render
    /// bound data. This assumes that there are multiple DataTemplates for one or more of the data types. When this is the case, 
    /// you can use this external class to select among them...It is an easier way than writing a dynamic resource selector manually...
    /// </summary>
    public sealed class ManualDataTemplateSelector : DataTemplateSelector
    {
        private Func<object, DependencyObject, DataTemplate> _implementation;

        public ManualDataTemplateSelector(Func<object, DependencyObject, DataTemplate> implementation)
        {
            _implementation = implementation;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The supplied function picks the template for each item, and may return null.
            return _implementation(item, container);
        }
    }
    #endregion
}
