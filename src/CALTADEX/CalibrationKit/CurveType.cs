namespace CALTADEX.CalibrationKit
{
    /// <summary>
    /// Curve fitted through a wedge's steps (GEN.lookupTable). The values are ImageJ's fit codes,
    /// handed to ImageJ.CurveFitter.doFit as they are; the names are stored in .cal files. Only the
    /// fits the curve fitter does are listed.
    /// </summary>
    public enum CurveType
    {
        STRAIGHT_LINE = 0,  // y = a+bx
        POLY2 = 1,          // y = a+bx+cx^2
        POLY3 = 2,          // y = a+bx+cx^2+dx^3
        POLY4 = 3,          // y = a+bx+cx^2+dx^3+ex^4
        EXPONENTIAL = 4,    // y = a*exp(bx)
        POWER = 5,          // y = a*x^b
        LOG = 6,            // y = a*ln(bx)
        RODBARD = 7,        // y = d+(a-d)/(1+(x/c)^b)
        EXP_WITH_OFFSET = 11, // y = a*exp(-bx)+c
        EXP_RECOVERY = 13,  // y = a*(1-exp(-bx))+c
        INV_RODBARD = 14,   // y = c*((x-a)/(d-x))^(1/b)
    }
}
