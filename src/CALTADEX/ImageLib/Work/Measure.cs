/*
 * Computes intensity statistics over the pages of a VirtualImage: a bucketed histogram of one
 * slice, the values at one pixel across several slices, and per-shape measurements for line and
 * curve profiles and for rectangle, circle, ellipse and polygon areas. histogram and measure seed
 * the image chunks for the pages they read before scanning them, while intensity reads whatever
 * chunks are already loaded. Every pixel read goes through an intensity processor chosen by the
 * slice's intensity name and the page's maxValue. measure rasterizes profile shapes once and
 * reuses them for every slice, can derive a background level from chosen background shapes, and
 * then fills one result per shape per slice. Profiles get a background curve from a constant,
 * rolling-ball or rubber-band method, and areas use a shape-derived, well-surface or well-edge
 * background.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;

namespace CALTADEX.ImageLib.Work
{
    /// <summary>
    /// All members are static and share no fields, so every result depends only on the image, the
    /// slices and the measure properties passed in.
    /// </summary>
    public static class Measure
    {
        /// <summary>
        /// Counts the pixels of the slice's page into `buckets` equal-width bins spanning
        /// roi[0]..roi[1], and skips any pixel outside that range.
        /// </summary>
        public static async Task<int[]> histogram(VirtualImage image, ImageSlice slice, int buckets, double[] roi)
        {
            int[] histvalue = new int[buckets];
            IPage page = image.image.page[slice.page];
            // A missing, too short or narrower-than-one roi falls back to 0 up to the calibration
            // maximum, or to 2^bitsPerSample when the page has no calibration, e.g. 0..256 for 8
            // bits.
            if (roi == null || roi.Length < 2 || (roi[1] - roi[0]) < 1.0)
                roi = new[] { 0.0, page.calibration != null ? page.calibration.max : Math.Pow(2,page.bitsPerSample) };
            double rangeD = roi[1] - roi[0];
            // multD maps an offset from roi[0] to a bucket index; with 256 buckets over 0..256 it
            // is 1.0, so a value of 37.6 lands in bucket 37.
            double multD = buckets / rangeD;
            // The whole page must be seeded before image.chunks is walked, otherwise the loop sees
            // only the chunks already loaded.
            await image.seed(new[] { page }, new recti(0, 0, (int)page.width, (int)page.height));
            Func<ImageChunk, uint, uint, double> pixel = IntensityProcessing.intensityProcessorNamed(slice.intensity, page.maxValue);
            foreach(ImageChunk chunk in image.chunks)
            {
                // Chunk pixels are addressed in chunk-local coordinates from 0 to the chunk's
                // width and height.
                for(uint y=0;y<chunk.pos.h;++y)
                {
                    for (uint x = 0; x < chunk.pos.w; ++x)
                    {
                        double pv = pixel(chunk, x, y);
                        if (pv < roi[0] || pv > roi[1])
                            continue;
                        int bucket = (int)((pv - roi[0]) * multD);
                        // A value equal to roi[1] gives index == buckets, so the index is clamped
                        // into the last bucket.
                        ++histvalue[Math.Min(buckets - 1, bucket)];
                    }
                }
            }
            return histvalue;
        }

        /// <summary>
        /// Returns one value per slice at image coordinate (x, y), bounds-checked against the first
        /// slice's page; an out-of-range point returns a one-element array holding 0, whatever the
        /// slice count.
        /// </summary>
        public static double[] intensity(VirtualImage image, ImageSlice[] slices, int x, int y)
        {
            IPage page = image.image.page[slices[0].page];
            IPage[] pages = image.image.page;
            if (x < 0 || y < 0 || x >= page.width || y >= page.height)
                return new double[1];
            // For each slice, the loaded chunks of that slice's page are searched for the one
            // covering (x, y), and the point is shifted to chunk-local coordinates; if no chunk
            // covers it, 0.0 is reported.
            return slices.Select(s => {
                Func<ImageChunk, uint, uint, double> pixel = IntensityProcessing.intensityProcessorNamed(s.intensity, pages[s.page].maxValue);
                foreach (ImageChunk chunk in image.chunks)
                {
                    if (chunk.page == pages[s.page])
                    {
                        if (x >= chunk.pos.x && x < chunk.pos.right && y >= chunk.pos.y && y < chunk.pos.bottom)
                        {
                            return pixel(chunk, (uint)(x - chunk.pos.x), (uint)(y - chunk.pos.y));
                        }
                    }
                }
                return 0.0;
            }).ToArray();
        }

        
        /// <summary>
        /// The length of the rasterized point array sets the length of every profile array that
        /// measure allocates for the shape.
        /// </summary>
        private static RasterizedLine rasterize(MeasureShape s) => Spline.rasterizeLine(s.points.Select(p => new vec2(p.x, p.y)).ToArray());
        /// <summary>
        /// Plots the mirrored copies of one midpoint-circle step; x == 0 and x == y emit 4 points
        /// because the 8-way mirror would repeat points there, and x &gt; y emits nothing.
        /// </summary>
        private static void circlePoints(int cx, int cy, int x, int y, Action<int, int> fn)
        {
            if (x == 0)
            {
                fn(cx, cy + y);
                fn(cx, cy - y);
                fn(cx + y, cy);
                fn(cx - y, cy);
            }
            else if (x == y)
            {
                fn(cx + x, cy + y);
                fn(cx - x, cy + y);
                fn(cx + x, cy - y);
                fn(cx - x, cy - y);
            }
            else if (x < y)
            {
                fn(cx + x, cy + y);
                fn(cx - x, cy + y);
                fn(cx + x, cy - y);
                fn(cx - x, cy - y);
                fn(cx + y, cy + x);
                fn(cx - y, cy + x);
                fn(cx + y, cy - x);
                fn(cx - y, cy - x);
            }
        }
        /// <summary>
        /// Midpoint circle walk over one octant from (0, radius) while x &lt; y, handing each
        /// boundary pixel to fn through circlePoints; with radius 1 it yields only the 4 axis
        /// neighbours, since the second step reaches x=1, y=0.
        /// </summary>
        private static void circleMidpoint(int xCenter, int yCenter, int radius, Action<int, int> fn)
        {
            int x = 0;
            int y = radius;
            // Decision value (5 - 4r) / 4 in integer division, e.g. radius 5 gives -15/4 = -3.
            int p = ((5 - (radius * 4))/4);

            circlePoints(xCenter, yCenter, x, y, fn);
            while (x < y)
            {
                ++x;
                // A negative decision value keeps y; otherwise y steps inward and the decision
                // value is updated for the diagonal move.
                if (p < 0)
                {
                    p += 2 * x + 1;
                }
                else
                {
                    --y;
                    p += 2 * (x - y) + 1;
                }
                circlePoints(xCenter, yCenter, x, y, fn);
            }
        }

        /// <summary>
        /// Returns result[slice][shape]: a LineMeasurement for "line" or "curve" shapes and an
        /// AreaMeasurement for all others. Even widths above 2 are rejected because a band of width
        /// cw is centred with (cw - 1) / 2 pixels on each side of the line pixel.
        /// </summary>
        public async static Task<object[][]> measure(VirtualImage image, ImageSlice[] slices, MeasureProps measure)
        {
            foreach (MeasureShape ms in measure.shapes)
                if (ms.curveWidth > 2 && (ms.curveWidth % 2) == 0)
                    throw new NotSupportedException("Line width MUST be odd");

            IPage[] pages = slices.Select(s=>image.image.page[s.page]).ToArray();
            object[][] result = new object[slices.Length][];
            // AsOrdered keeps index j aligned with measure.shapes; shapes that are not profiles
            // get null and are never read, because they map to AreaMeasurement below.
            RasterizedLine[] rasterized = measure.shapes. AsParallel().AsOrdered().Select(s => isProfileKind(s.kind)?rasterize(s):null).ToArray();
            for (int i = 0; i < slices.Length; ++i)
            {
                // Each slice gets its own result objects; profile arrays are sized to the
                // rasterized pixel count, and shapeRef records the shape's index.
                result[i]=measure.shapes.Select((s,j)=>(isProfileKind(s.kind)?(object)new LineMeasurement(){
                        shapeRef=j,
                        length=rasterized[j].points.Length,
                        profileRaw=new double[rasterized[j].points.Length],
                        profile=new double[rasterized[j].points.Length],
                        volume=new double[rasterized[j].points.Length],
                        volumeRaw=new double[rasterized[j].points.Length],
                        width=measure.shapes[j].curveWidth,
                    }:(object)new AreaMeasurement(){shapeRef=j}
                )).ToArray();
            }
            
            // The first page's dimensions give the seed rectangle for all slice pages.
            recti pageRect = new recti(0, 0, (int)pages[0].width, (int)pages[0].height);
            await image.seed(pages, pageRect);

            for (int sliceIdx = 0; sliceIdx < slices.Length; ++sliceIdx) {
                IPage page = pages[sliceIdx];
                ImageSlice slice = slices[sliceIdx];
                Func<ImageChunk, uint, uint, double> pixel = IntensityProcessing.intensityProcessorNamed(slice.intensity, page.maxValue);
                object[] pageResults = result[sliceIdx];
                double bgShapeMin = 0.0, bgShapeMax = 0.0, bgShapeMean = 0.0, bgShapeMed= 0.0;
                // Background shapes are measured first, only for "shape-" methods; the bgShape
                // values passed in are still 0 here, so these shapes are measured against a zero
                // background.
                if(measure.backgroundShapes != null && measure.backgroundShapes.Length > 0 && measure.backgroundMethod.StartsWith("shape-"))
                {
                    int bgct = 0;
                    foreach (int shapeIndex in measure.backgroundShapes)
                    {
                        VirtualImageIterator getter = new VirtualImageIterator(image, page, pixel);
                        MeasureShape shape = measure.shapes[shapeIndex];
                        AreaMeasurement aresult = pageResults[shapeIndex] as AreaMeasurement;
                        performAreaMeasurement(getter, shape, aresult, measure, bgShapeMin, bgShapeMax, bgShapeMed, bgShapeMean);
                        bgct += aresult.area;
                    }
                    // Background aggregates: the maximum of the maxima, the minimum of the minima,
                    // total raw volume over total pixel count (e.g. volumes 300 and 100 over 10
                    // and 30 pixels give a mean of 10), and the midpoint of min and max as "med".
                    bgShapeMax = measure.backgroundShapes.Max(i => ((AreaMeasurement)pageResults[i]).max);
                    bgShapeMin = measure.backgroundShapes.Min(i => ((AreaMeasurement)pageResults[i]).min);
                    bgShapeMean = measure.backgroundShapes.Sum(i => ((AreaMeasurement)pageResults[i]).volumeRaw) / bgct;
                    bgShapeMed = (bgShapeMin + bgShapeMax) / 2.0;
                    // The per-shape loop below measures these shapes again, and
                    // ammendMeasurementWithValue adds to the existing counts, so they are reset
                    // first to keep area and volume from doubling.
                    foreach (int shapeIndex in measure.backgroundShapes)
                    {
                        AreaMeasurement aresult = pageResults[shapeIndex] as AreaMeasurement;
                        aresult.area = 0;
                        aresult.max = 0;
                        aresult.mean = 0;
                        aresult.min = 0;
                        aresult.volumeRaw = 0;
                        aresult.volume = 0;
                        aresult.background = 0;
                    }
                }
                // One worker at most, so shapes are processed one at a time; each iteration builds
                // its own iterator over the slice's page.
                Parallel.For(0, measure.shapes.Length, new ParallelOptions() { MaxDegreeOfParallelism = 1 }, i =>
                {
                    VirtualImageIterator getter = new VirtualImageIterator(image, page, pixel);
                    MeasureShape shape = measure.shapes[i];
                    LineMeasurement lresult = pageResults[i] as LineMeasurement;
                    if (lresult != null)
                    {
                        RasterizedLine rm = rasterized[i];
                        int cw = shape.curveWidth;
                        // Half-width of the band: cw = 5 gives cwm = 2, so pixels x-2..x+2 on the
                        // same row are summed.
                        int cwm = (cw - 1) / 2;
                        for (int idx = 0; idx < rm.points.Length; ++idx)
                        {
                            uint y=(uint)rm.points[idx].y;
                            uint x=(uint)rm.points[idx].x;
                            // Widths below 3 sample just the line pixel itself.
                            if (shape.curveWidth < 3)
                            {
                                double v = getter.get(x, y);
                                lresult.profileRaw[idx] = v;
                                lresult.volumeRaw[idx] = v;
                            }
                            else
                            {
                                long left = x - cwm;
                                for (int lidx = 0; lidx < cw; ++lidx)
                                {
                                    uint lx = (uint)(left + lidx);
                                    double v = getter.get(lx, y);
                                    lresult.profileRaw[idx] += v;
                                    lresult.volumeRaw[idx] += v;
                                }
                            }
                        }
                        // profileRaw becomes the band average while volumeRaw keeps the sum, e.g.
                        // band values 10, 12, 14 give profileRaw 12 and volumeRaw 36.
                        if (shape.curveWidth > 2)
                        {
                            for (int idx = 0; idx < lresult.profileRaw.Length; ++idx)
                            {
                                lresult.profileRaw[idx] /= shape.curveWidth;
                            }
                        }

                        // Fills lresult.bg with one background value per profile point; the
                        // profile is then clamped so it is never below 0.
                        calculateProfileBackground(lresult, measure);
                        for (int idx = 0; idx < lresult.profileRaw.Length; ++idx)
                        {
                            lresult.profile[idx] = // profile using background
                                Math.Max(lresult.profileRaw[idx] - lresult.bg[idx], 0.0);
                        }
                        // Volume subtracts the point's background from each band pixel before
                        // clamping, so it differs from profile times width: with bg 11 and band
                        // 10, 12, 14 it is 0+1+3 = 4, not (12-11)*3 = 3.
                        for (int idx = 0; idx < rm.points.Length; ++idx)
                        {
                            uint y = (uint)rm.points[idx].y;
                            uint x = (uint)rm.points[idx].x;
                            if (shape.curveWidth < 3)
                            {
                                double v = getter.get(x, y);
                                lresult.volume[idx] = Math.Max(0, v - lresult.bg[idx]);
                            }
                            else
                            {
                                long left = x - cwm;
                                for (int lidx = 0; lidx < cw; ++lidx)
                                {
                                    uint lx = (uint)(left + lidx);
                                    double v = getter.get(lx, y);
                                    lresult.volume[idx] += Math.Max(0, v - lresult.bg[idx]);
                                }
                            }
                        }
                        lresult.bgMax = lresult.bg.Max();
                        lresult.bgSum = lresult.bg.Sum();
                        lresult.volumeMax = lresult.volume.Max();
                        lresult.volumeSum = lresult.volume.Sum();
                        lresult.volumeRawMax = lresult.volumeRaw.Max();
                        lresult.volumeRawSum = lresult.volumeRaw.Sum();
                        lresult.profileMax = lresult.profile.Max();
                        lresult.profileSum = lresult.profile.Sum();
                        lresult.profileRawMax = lresult.profileRaw.Max();
                        lresult.profileRawSum = lresult.profileRaw.Sum();
                    }
                    else
                    {
                        AreaMeasurement aresult = pageResults[i] as AreaMeasurement;
                        if (aresult != null)
                            performAreaMeasurement(getter, shape, aresult, measure, bgShapeMin, bgShapeMax, bgShapeMed, bgShapeMean);
                    }
                });
            }
            return result;
        }
        /// <summary>
        /// Adds one pixel to an area result; because the clamped part goes to volume and min(bg, v)
        /// goes to background, volume + background always equals volumeRaw. min and max track the
        /// background-subtracted value and rely on the caller seeding them with MaxValue and
        /// MinValue.
        /// </summary>
        private static void ammendMeasurementWithValue(AreaMeasurement m, double v, double bg)
        {
            m.area++;
            m.volumeRaw += v;
            double sv = Math.Max(v - bg, 0);
            m.volume += sv;
            m.background += Math.Min(bg, v);
            m.max = Math.Max(m.max, sv);
            m.min = Math.Min(m.min, sv);
        }
        private static bool isProfileKind(string kind) => (kind == "line" || kind == "curve");
        /// <summary>
        /// Picks the profile background by measure.backgroundMethod; an empty profile gets empty
        /// bg, profile and volume arrays instead.
        /// </summary>
        private static void calculateProfileBackground(LineMeasurement r,MeasureProps measure)
        {
            if (r.profileRaw.Length < 1)
            {
                r.bg = Array.Empty<double>();
                r.profile = Array.Empty<double>();
                r.volume = Array.Empty<double>();
                return;
            }
            switch (measure.backgroundMethod)
            {
                case "rolling-ball":
                    // backgroundRadius acts as a divisor: a 200-point profile with
                    // backgroundRadius 10 gets a ball radius of 20 points, and 0 gives radius 0,
                    // which rollingBall turns into a zero background.
                    rollingBall(r, measure.backgroundRadius == 0 ?
                        0 : (int)((double)r.profileRaw.Length / measure.backgroundRadius));
                    break;
                case "rubber-band":
                    rubberBandBackground(r);
                    break;
                case "constant-value":
                    // Either the profile's own minimum or a number parsed with XmlConvert, which
                    // reads the invariant format regardless of culture.
                    double v = measure.constantValue == "profile-minimum" ?
                        r.profileRaw.Min() : System.Xml.XmlConvert.ToDouble(measure.constantValue);
                    subtractConstantValue(r, v);
                    break;
                default:
                    // A constant of 0 yields a zero background wherever the raw profile is not
                    // negative.
                    subtractConstantValue(r, 0);
                    break;
            }
        }

        private static void subtractConstantValue(LineMeasurement s, double v)
        {
            // Each background point is the smaller of the raw value and v, so raw minus background
            // is never negative; e.g. v = 5 and raw 3 give bg 3.
            s.bg = s.profileRaw.Select(r=>Math.Min(r,v)).ToArray();
        }
        /// <summary>
        /// Rolling-ball baseline: a semicircle is scaled in height by a, one sixth of the steepest
        /// local slope; for each position the ball is lowered until it touches the data, and the
        /// baseline is raised to the ball's upper surface. The baseline is then clamped to the
        /// data, and straight segments are drawn between the points where it touches.
        /// </summary>
        private static void rollingBall(LineMeasurement s,int radius)
        {
            static bool FLOATS_EQUAL(double br,double by) => (Math.Abs(br - by) < 0.00001);
            // A radius below 1 means no ball, so the background is all zeros.
            if (radius<1)
            {
                s.bg=new double[s.profileRaw.Length];
                return;
            }
            
            var data = s.profileRaw;
            double maxv = 0.0;
            // The slope uses a 5-point central difference; profiles shorter than 5 points leave
            // maxv at 0, so the ball is flat.
            for (int i = 2; i < data.Length - 2; ++i)
            {
                var slope = Math.Abs((data[i + 2] - data[i - 2]) / 4);
                maxv = Math.Max(maxv, slope);
            }
            double a = maxv / 6;
            int N = data.Length;

            var baseline=new double[data.Length];

            var mirrorbmp=new Double[radius + 1];
            for (int i = 0; i <= radius; i++)
            {
                // mirrorbmp[d] holds the ball height at distance d from its centre, a·sqrt(r²-d²);
                // with r = 5 and a = 1, index 0 is 5, index 3 is 4 and index 5 is 0.
                mirrorbmp[radius-i] = Math.Sqrt(radius * radius - (radius - i) * (radius - i))*a;
            }
            
            for (int i = 0; i < N; ++i)
            {
                double z = 999999.9;
                int k2 = Math.Min(N - 1, i + radius);
                for (int k = Math.Max(0, i - radius); k <= k2; ++k)
                {
                    // z is the highest ball-centre level that keeps the ball surface at or below
                    // every sample in its span.
                    z = Math.Min(z, data[k] - mirrorbmp[Math.Abs(i - k)]);
                }
                for (int k = Math.Max(0, i - radius); k <= k2; ++k)
                {
                    // The baseline starts at zero and only rises in this pass, taking the highest
                    // ball surface that covers each point.
                    baseline[k] = Math.Max(baseline[k], z + mirrorbmp[Math.Abs(i - k)]);
                }
            }
            for (int k = 0; k < N; ++k)
            {
                if (baseline[k] > data[k])
                    baseline[k] = data[k];
            }
            // Consecutive touch points within 1e-5 are joined by straight lines, with each point
            // clamped to the data; e.g. touches at 2 (value 4) and 6 (value 8) give slope 1 and
            // baseline[3] = 5.
            int left = -1;
            for (int i = 0; i < N; ++i)
            {
                if (FLOATS_EQUAL(baseline[i],data[i])) {
                    if (left == -1)
                        left = i;
                    else
                    {
                        int right = i;
                        double l = data[left];
                        double r = data[right];
                        double m = (r - l) / (right-left);
                        double yint = r - m * right;
                        for (int k = left; k < right; ++k)
                        {
                            double t = data[k];
                            baseline[k]=m*k+yint;
                            if (baseline[k] > t)
                                baseline[k] = t;
                        }
                        left = right;
                    }
                }
            }
            s.bg = baseline;
        }
        /// <summary>
        /// Rubber-band baseline: finds the first global minimum, then builds straight segments from
        /// each end of the profile down to it. An anchor moves to point i-1 when the slope from
        /// point i to the minimum rises above the previous step's slope after a drop below the
        /// anchor's own slope has been seen. A single-point profile keeps a zero background because
        /// neither pass runs.
        /// </summary>
        private static void rubberBandBackground(LineMeasurement s)
        {
            int N = s.profileRaw.Length;
            double rMin = double.MaxValue;
            int minpos = -1;
            for (int i = 0; i < N; ++i)
            {
                if (s.profileRaw[i] < rMin)
                {
                    rMin = s.profileRaw[i];
                    minpos = i;
                }
            }

            double m1, m2, yint;
            s.bg = new double[N];
            double maxSlope = 0.0;
            double prev = s.profileRaw[0];
            long prevPos = 0;
            bool flipDetected = false;
            // Left pass over 1..minpos; if the minimum is the first point this pass is skipped and
            // the right pass fills index 0.
            for (int i = 1; i < minpos + 1; ++i)
            {
                double curVal = s.profileRaw[i];
                if (minpos == i)
                {
                    // Closing segment from the current anchor to the minimum, both ends included.
                    m1 = (prev - curVal) / (prevPos - i);
                    yint = prev - (m1 * prevPos);
                    for (long e = prevPos; e <  i+1; ++e)
                        s.bg[e] = m1 * e + yint;
                    break;
                }
                m1 = (prev - rMin) / (minpos - prevPos);
                if (i == 1) maxSlope = m1;
                m2 = (curVal - rMin) / (minpos - i);
                if (m1 > m2) flipDetected = true;
                if (m2 > maxSlope && flipDetected)
                {
                    double tmpv = s.profileRaw[i - 1];
                    m1 = (prev - tmpv) / (prevPos - i+1);
                    yint = prev - (m1 * prevPos);
                    // Fills the old anchor up to i-2; point i-1 is filled later as the start of
                    // the next segment.
                    for (long e = prevPos; e < i - 1; ++e)
                        s.bg[e] = m1 * e + yint;
                    prevPos = i - 1;
                    prev = tmpv;
                    flipDetected = false;
                }
                maxSlope = m2;
            }
            prev = s.profileRaw[N-1];
            prevPos = N-1;
            flipDetected = false;
            // Mirror pass from the last point down to the minimum, with slopes measured toward the
            // minimum from the right.
            for (int i = N-2; i > minpos-1; --i)
            {
                double curVal = s.profileRaw[i];
                if (minpos == i)
                {
                    m1 = (prev - curVal) / (prevPos - i);
                    yint = prev - (m1 * prevPos);
                    for (long e = prevPos; e > i-1; --e)
                        s.bg[e] = m1 * e + yint;
                    break;
                }
                m1 = (prev - rMin) / (prevPos - minpos);
                if (i == N-2) maxSlope = m1;
                m2 = (curVal - rMin) / (i - minpos);
                if (m1 > m2) flipDetected = true;
                if (m2 > maxSlope && flipDetected)
                {
                    var tmpv = s.profileRaw[i + 1];
                    m1 = (prev - tmpv) / (prevPos - i-1);
                    yint = prev - (m1 * prevPos);
                    // Fills from the old anchor down to i+2; point i+1 becomes the new anchor and
                    // is filled by the next segment.
                    for (long e = prevPos; e > i+1; --e)
                        s.bg[e] = m1 * e + yint;
                    prevPos = i + 1;
                    prev = tmpv;
                    flipDetected = false;
                }
                maxSlope = m2;
            }
        }

        
        internal static double square(double x) => x * x;
        /// <summary>
        /// Measures the pixels inside a rect, circle or ellipse, scanning the bounding box of its
        /// points, or inside a polygon by crossing-number test. Negative coordinates are clamped to
        /// 0 before the unsigned cast.
        /// </summary>
        private static void performAreaMeasurement(VirtualImageIterator getter, MeasureShape shape, AreaMeasurement aresult, MeasureProps measure, double bgShapeMin, double bgShapeMax, double bgShapeMed, double bgShapeMean)
        {
            int bgn;
            aresult.min = double.MaxValue;
            aresult.max = double.MinValue;
            bool shapeEllipse = shape.kind == "ellipse";
            bool shapeCircle = shape.kind == "circle";
            bool shapeRect = shape.kind == "rect";
            // Circle radius is half the x distance between the first two points, e.g. x 10 and 20
            // give r² = 25, tested around the bounding-box centre.
            double circleRadiusSq =shapeCircle? square((shape.points[1].x - shape.points[0].x) / 2.0) : 0.0;
            // "shape-" methods use the aggregated background-shape values; all other methods start
            // at 0, and the well methods may replace it below.
            double bg = measure.backgroundMethod switch
            {
                "shape-min" => bgShapeMin,"shape-max" => bgShapeMax,"shape-med" => bgShapeMed,
                "shape-mean" => bgShapeMean,_=> 0.0,
            };
            if ((shapeRect || shapeEllipse || shapeCircle))
            {
                uint min_x = (uint)Math.Max(0, shape.points.Min(a => a.x));
                uint max_x = (uint)Math.Max(0, shape.points.Max(a => a.x));
                uint min_y = (uint)Math.Max(0, shape.points.Min(a => a.y));
                uint max_y = (uint)Math.Max(0, shape.points.Max(a => a.y));
                double cx = (max_x + min_x) / 2.0, cy = (max_y + min_y) / 2.0;
                // With min_x 0 and max_x 10 the box is 11 pixels wide, a = 5.5 and a2 = 30.25, so
                // the edge pixel at dx = 5 is inside.
                double a2 = square((max_x - min_x + 1u) / 2.0)/*true radius plus 1/2 pixel*/;
                double b2 = square((max_y - min_y + 1u) / 2.0)/*true radius plus 1/2 pixel*/;
                if (measure.backgroundMethod == "well-surface-min")
                {
                    // Background becomes the lowest pixel inside the shape; for a rect that is the
                    // whole box.
                    bg = double.MaxValue;
                    for (uint y = min_y; y <= max_y; ++y)
                        for (uint x = min_x; x <= max_x; ++x)
                        {
                            if (shapeCircle)
                                if (square(x - cx) + square(y - cy) > circleRadiusSq)
                                    continue;
                            if (shapeEllipse)
                                if (square(x - cx) / a2 + square(y - cy) / b2 > 1)
                                    continue;
                            bg = Math.Min(getter.get(x, y), bg);
                        }
                }
                else if (measure.backgroundMethod == "well-edge-average")
                {
                    // Average of the outline pixels; ellipses keep 0 under this method.
                    bg = 0.0;
                    if (shapeCircle)
                    {
                        bgn = 0;
                        // Circle outline is traced with the midpoint walk around the floored
                        // centre, with radius half the floored x extent.
                        circleMidpoint((int)Math.Floor((double)(min_x + max_x) / 2), (int)Math.Floor((double)(min_y + max_y) / 2), (int)Math.Floor((double)(max_x - min_x) / 2),
                            (cx, cy) =>
                            {
                                bg += getter.get((uint)Math.Max(0, cx), (uint)Math.Max(0, cy));
                                ++bgn;
                            }
                        );
                        bg /= bgn;
                    }
                    else if (shapeRect)
                    {
                        int counter = 0;
                        for (uint x = min_x; x <= max_x; ++x)
                        {
                            bg += getter.get(x, min_y);
                            bg += getter.get(x, max_y);
                            counter += 2;
                        }
                        // Vertical edges skip min_y and max_y, so each corner is counted once; a
                        // box of 4 by 3 pixels gives 8 + 2 = 10 samples.
                        for (uint y = min_y + 1; y < max_y; ++y)
                        {
                            bg += getter.get(min_x, y);
                            bg += getter.get(max_x, y);
                            counter += 2;
                        }
                        bg /= counter;
                    }
                }
                // Records the background applied, so callers can see the level subtracted from
                // every pixel.
                aresult.backgroundLevel = bg;
                for (uint y = min_y; y <= max_y; ++y)
                    for (uint x = min_x; x <= max_x; ++x)
                    {
                        if (shapeCircle)
                            if (square(x - cx) + square(y - cy) > circleRadiusSq)
                                continue;
                        if (shapeEllipse)
                            if (square(x - cx) / a2 + square(y - cy) / b2 > 1)
                                continue;
                        ammendMeasurementWithValue(aresult, getter.get(x, y), bg);
                    }
            }
            else if (shape.kind == "poly")
            {
                // Polygons get only a "shape-" background or 0, since the well methods apply only
                // to rect, circle and ellipse.
                uint min_x = (uint)Math.Max(0, shape.points.Min(a => a.x));
                uint max_x = (uint)Math.Max(0, shape.points.Max(a => a.x));
                uint min_y = (uint)Math.Max(0, shape.points.Min(a => a.y));
                uint max_y = (uint)Math.Max(0, shape.points.Max(a => a.y));
                for (uint y = min_y; y <= max_y; ++y)
                    for (uint x = min_x; x <= max_x; ++x)
                    {
                        // Each bounding-box pixel is tested at its integer coordinate against the
                        // polygon's points.
                        if (Geometry.cn_PnPoly((int)x, (int)y, shape.points))
                        {
                            ammendMeasurementWithValue(aresult, getter.get(x, y), bg);
                        }
                    }
            }
            else
            {
                throw new NotSupportedException("Unknown shape kind: " + shape.kind);
            }
            // Mean of the background-subtracted volume over the counted pixels; a shape that
            // covers no pixels gets 0 instead of a division by zero.
            aresult.mean = aresult.area<1?0: aresult.volume/ aresult.area;
        }


    }
}
