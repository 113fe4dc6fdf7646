namespace CALTADEX.ImageKit
{
    /// <summary>
    /// One stop of a colour spectrum: colour c at position p (0..1).
    /// </summary>
    public struct colorNotch_t
    {
        public colorNotch_t(double p, Colori c)
        {
            this.p = p;
            this.c = c;
        }

        public double p { get; set; }
        public Colori c { get; set; }
    }
}
