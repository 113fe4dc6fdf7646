// Stand-in for ImageJ's curve fitter (ij.measure.CurveFitter), which is not served as a package:
// the members GEN.lookupTable calls (the constructor, doFit, f), fitting for real through
// MathNet.Numerics. Fit codes are ImageJ's; only the fits CALTADEX.CalibrationKit.CurveType lists
// are done, any other code throws.
using System;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace ImageJ
{
    public class CurveFitter
    {
        const int STRAIGHT_LINE = 0, POLY2 = 1, POLY3 = 2, POLY4 = 3, EXPONENTIAL = 4, POWER = 5, LOG = 6,
            RODBARD = 7, EXP_WITH_OFFSET = 11, EXP_RECOVERY = 13, INV_RODBARD = 14;

        readonly double[] xData, yData;
        int fitType = STRAIGHT_LINE;
        double[] p = { 0, 0 };

        public CurveFitter(double[] xData, double[] yData)
        {
            this.xData = xData;
            this.yData = yData;
        }

        public void doFit(int fitType)
        {
            this.fitType = fitType;
            switch (fitType)
            {
                case STRAIGHT_LINE: case POLY2: case POLY3: case POLY4:
                    p = Fit.Polynomial(xData, yData, fitType + 1);
                    return;
                case EXPONENTIAL: case POWER: case LOG: case RODBARD: case EXP_WITH_OFFSET: case EXP_RECOVERY: case INV_RODBARD:
                    // a short Levenberg-Marquardt run from each start picks the one to minimize from
                    p = minimize(initialParams().Select(q => levenbergMarquardt(q, 200)).OrderBy(sse).First());
                    return;
            }
            throw new NotSupportedException("Unsupported fit type " + fitType);
        }

        public double f(double x) => f(fitType, p, x);

        static double f(int fitType, double[] p, double x)
        {
            switch (fitType)
            {
                case EXPONENTIAL: return p[0] * Math.Exp(p[1] * x);
                case POWER: return p[0] * Math.Pow(x, p[1]);
                case LOG: return p[0] * Math.Log(p[1] * x);
                case RODBARD: return p[3] + (p[0] - p[3]) / (1 + Math.Pow(x / p[2], p[1]));
                case EXP_WITH_OFFSET: return p[0] * Math.Exp(-p[1] * x) + p[2];
                case EXP_RECOVERY: return p[0] * (1 - Math.Exp(-p[1] * x)) + p[2];
                case INV_RODBARD: return p[2] * Math.Pow((x - p[0]) / (p[3] - x), 1 / p[1]);
                default: return Polynomial.Evaluate(x, p);
            }
        }

        /// <summary>
        /// Starting values from the data's ends and, where the curve can be made straight, from a
        /// line through the transformed points; the Rodbard curve starts from several slopes and
        /// midpoints, as its error has more than one valley.
        /// </summary>
        double[][] initialParams()
        {
            double xmin = xData.Min(), xmax = xData.Max(), span = xmax - xmin;
            double firsty = yData[Array.IndexOf(xData, xmin)], lasty = yData[Array.IndexOf(xData, xmax)];
            switch (fitType)
            {
                case EXPONENTIAL:
                    var le = line(xData, yData.Select(y => Math.Log(Math.Max(y, 1e-10))).ToArray());
                    return new[] { new[] { Math.Exp(le[0]), le[1] } };
                case POWER:
                    var lp = line(xData.Select(x => Math.Log(Math.Max(x, 1e-10))).ToArray(), yData.Select(y => Math.Log(Math.Max(y, 1e-10))).ToArray());
                    return new[] { new[] { Math.Exp(lp[0]), lp[1] } };
                case LOG:
                    var ll = line(xData.Select(x => Math.Log(Math.Max(x, 1e-10))).ToArray(), yData);
                    return new[] { new[] { ll[1], Math.Exp(ll[0] / ll[1]) } };
                case RODBARD:
                    return (from b in new[] { 0.5, 1, 2, -0.5, -1, -2 } from c in new[] { xmin + 0.1 * span, xData.Average(), xmax }
                            select b > 0 ? new[] { firsty, b, c, lasty } : new[] { lasty, b, c, firsty }).ToArray();
                case EXP_WITH_OFFSET:
                    return new[] { new[] { firsty - lasty, 3.0 / span, lasty } };
                case EXP_RECOVERY:
                    return new[] { new[] { lasty - firsty, 3.0 / span, firsty } };
                default: // INV_RODBARD
                    return new[] { new[] { xmin - 0.1 * span, lasty >= firsty ? 1.0 : -1.0, Math.Abs(yData.Average()), xmax + 0.1 * span } };
            }
        }

        static double[] line(double[] x, double[] y)
        {
            var (a, b) = Fit.Line(x, y);
            return new[] { a, b };
        }

        // squared error of the curve with parameters q over the data
        double sse(double[] q)
        {
            double s = 0;
            for (int i = 0; i < xData.Length; i++)
            {
                var d = f(fitType, q, xData[i]) - yData[i];
                s += double.IsFinite(d) ? d * d : 1e30;
            }
            return s;
        }

        /// <summary>
        /// Least squares by Levenberg-Marquardt, then by the simplex (as ImageJ fits) where that
        /// leaves less error; points where the curve is undefined count as a large error.
        /// </summary>
        double[] minimize(double[] start)
        {
            var best = levenbergMarquardt(start, 2000);
            for (int restart = 0; restart < 2; restart++)
            {
                try
                {
                    var nm = NelderMeadSimplex.Minimum(ObjectiveFunction.Value(q => sse(q.ToArray())),
                        Vector<double>.Build.DenseOfArray(best), 1e-12, 20000);
                    if (sse(nm.MinimizingPoint.ToArray()) < sse(best))
                        best = nm.MinimizingPoint.ToArray();
                }
                catch (Exception) { }
            }
            return best;
        }

        double[] levenbergMarquardt(double[] start, int iterations)
        {
            try
            {
                var model = ObjectiveFunction.NonlinearModel(
                    (q, x) => Vector<double>.Build.DenseOfEnumerable(x.Select(v => f(fitType, q.ToArray(), v))),
                    Vector<double>.Build.DenseOfArray(xData), Vector<double>.Build.DenseOfArray(yData));
                var lm = new LevenbergMarquardtMinimizer(maximumIterations: iterations).FindMinimum(model, Vector<double>.Build.DenseOfArray(start)).MinimizingPoint.ToArray();
                return sse(lm) < sse(start) ? lm : start;
            }
            catch (Exception) { return start; }
        }
    }
}
