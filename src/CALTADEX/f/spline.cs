/*
 * Turns a list of points into a path of pixel-sized steps plus a bounding rectangle. Under two
 * points are returned as is; two points, or points that all lie on one line, give a straight
 * stepped line between the first and last point. Otherwise each consecutive pair becomes a cubic
 * Bezier segment whose control points follow the neighbouring directions, and every segment is
 * sampled with an adaptive step so consecutive output points differ by at most one pixel per axis.
 * normalAtLinePosition reads a unit perpendicular from such a point list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.f {
public class RasterizedLine {
	public vec2[] points { get; set; }
	public recti bounds { get; set; }
	}


public static class Spline {
	public static RasterizedLine rasterizeLine(vec2[] splinePoints) {
		// Zero or one point come back unchanged with an empty rectangle.
		if (splinePoints.Length < 2) return
			new RasterizedLine {
				points = splinePoints,
				bounds = new recti()
				};

		
		// Only the two end points are used here; any middle points are ignored.
		if (splinePoints.Length < 3 || pointsAreColinear(splinePoints)) {
			int i, n = splinePoints.Length - 1,
				x0 = (int)Math.Round(splinePoints[0].x),
				x1 = (int)Math.Round(splinePoints[n].x),
				y0 = (int)Math.Round(splinePoints[0].y),
				y1 = (int)Math.Round(splinePoints[n].y),
				dx = x1 - x0, dy = y1 - y0,
				shallow = Math.Abs(dx) > Math.Abs(dy) ? 1 : 0,
				l = Math.Abs(shallow == 1 ? dx : dy);
			// Steps one pixel along the longer axis and a fraction along the shorter: (0,0) to
			// (4,2) gives sx 1, sy 0.5, l 4 and points (0,0),(1,0.5),(2,1),(3,1.5), without the
			// end point; equal end points give l 0 and no points.
			double sx = shallow == 1 ? Math.Sign(dx) : (double)dx/dy;
			double sy = shallow == 1 ? (double)dy/dx : Math.Sign(dy);
			vec2[] rs = new vec2[l];

			for (i = 0; i < l; ++i)
				rs[i] = new vec2(x0+sx*i, y0+sy*i);
			
			// The rectangle comes from the unrounded end points, floored and ceiled outward.
			double minx = Math.Min(splinePoints[0].x, splinePoints[n].x),
				maxx = Math.Max(splinePoints[0].x, splinePoints[n].x),
				miny = Math.Min(splinePoints[0].y, splinePoints[n].y),
				maxy = Math.Max(splinePoints[0].y, splinePoints[n].y);

			return new RasterizedLine {
				points = rs,
				bounds = recti.bounds(
					(int)Math.Floor(minx),
					(int)Math.Floor(miny),
					(int)Math.Ceiling(maxx),
					(int)Math.Ceiling(maxy)
					)
				};
			}

		
		var splines = new List<spline_t>();
		// Starting prv at the first point makes the first segment's incoming direction
		// zero-length, so splineSetPositions uses the segment's own direction there.
		vec2 prv = splinePoints[0];

		// Builds segments pt0 to pt1 for every pair but the last, with prv and pt2 giving the
		// tangents; n points yield n-2 segments here plus one below.
		for (int i = 0; i < splinePoints.Length-2; ++i) {
			// get 3 points
			var pt0 = splinePoints[i];
			var pt1 = splinePoints[i+1];
			var pt2 = splinePoints[i+2];
			// set points from 3 points
			var spline = splineSetPositions(
				new vec2(prv.x, prv.y), 
				new vec2(pt0.x, pt0.y), 
				new vec2(pt1.x, pt1.y), 
				new vec2(pt2.x, pt2.y));

			splines.Add(spline);

			prv = pt0;
			}

		// Repeating the last point as the fourth argument makes the final segment end along its
		// own direction.
		prv = splinePoints[splinePoints.Length-3];
		var cpoint = splinePoints[splinePoints.Length-2];
		var npoint = splinePoints[splinePoints.Length-1];
		var lastSpline = splineSetPositions(
				new vec2(prv.x, prv.y), 
				new vec2(cpoint.x, cpoint.y), 
				new vec2(npoint.x, npoint.y),
				new vec2(npoint.x, npoint.y));
		splines.Add(lastSpline);

		var points = new List<vec2>();

		foreach (var spline in splines)
			BuildPointsFromSpline(points, spline);

		var res = points.ToArray();

		return new RasterizedLine {
			points = res,
			bounds = recti.bounds(
				(int)Math.Floor(points.Select((p) => p.x).Min()),
				(int)Math.Floor(points.Select((p) => p.y).Min()),
				(int)Math.Ceiling(points.Select((p) => p.x).Max()),
				(int)Math.Ceiling(points.Select((p) => p.y).Max())
				)
			};
		}


	/// <summary>
	/// Sums the step vectors over up to smoothing points each side, which equals the window's last
	/// point minus its first, averages, and turns the result by (y,-x); a path heading along +x
	/// gives (0,-1). A window with no step returns zero.
	/// </summary>
	public static vec2 normalAtLinePosition(vec2[] linePoints, int position, int smoothing = 16) {
		int start = Math.Max(0, position - smoothing),
			end = Math.Min(linePoints.Length - 1, position + smoothing),
			n = end - start;
		if (n < 1) return vec2.zero;


		double normalX = 0.0,
			normalY = 0.0;

		for (int i = start+1; i <= end; ++i) {
			normalX += linePoints[i].x - linePoints[i-1].x;
			normalY += linePoints[i].y - linePoints[i-1].y;
			}
		 
		var res = new vec2(normalY / n, -normalX / n);

		return vec2.normalise(res);
		}


	/// <summary>
	/// Cross product of each consecutive triple must be under 0.0001; with exactly two points the
	/// range is empty and the result is true.
	/// </summary>
	public static bool pointsAreColinear (vec2[] pts) => Enumerable.Range(0, pts.Length-2)
		.All(i => {
			double
				ax = pts[i+0].x, ay = pts[i+0].y,
				bx = pts[i+1].x, by = pts[i+1].y,
				cx = pts[i+2].x, cy = pts[i+2].y;
			return Math.Abs((by - ay) * (cx - bx) - (cy - by) * (bx - ax)) < 0.0001;
			});



	/// <summary>
	/// A cubic Bezier from m_cvecPoint1 to m_cvecPoint2 with two control points.
	/// </summary>
	class spline_t {
		public vec2 
			m_cvecPoint1,   
			m_cvecPoint2,   
			m_cvecControl1, 
			m_cvecControl2; 


		public vec2 GetStartPoint() => m_cvecPoint1;
		public vec2 GetEndPoint() => m_cvecPoint2;

		
		/// <summary>
		/// Bernstein form: 0 gives the start point, 1 the end point.
		/// </summary>
		public vec2 GetPointOnSpline(double fProportion) {
			var iProportion = 1 - fProportion;

			return
				vec2.add(vec2.scale(m_cvecPoint1, iProportion*iProportion*iProportion),
				vec2.add(vec2.scale(m_cvecControl1, 3*fProportion*iProportion*iProportion),
				vec2.add(vec2.scale(m_cvecControl2, 3*fProportion*fProportion*iProportion),
				vec2.scale(m_cvecPoint2, fProportion*fProportion*fProportion))));
			}
		}



	/// <summary>
	/// Appends the floored start, then walks the parameter until it reaches 1 and appends the
	/// floored end if it differs from the last point. Each segment starts where the previous one
	/// ended, so joins can repeat a point.
	/// </summary>
	static void BuildPointsFromSpline(List<vec2> points, spline_t spline) {
		var p0 = spline.GetStartPoint();
		var lastPt = new vec2(Math.Floor(p0.x), Math.Floor(p0.y));
		points.Add(lastPt);

		double inc = 0.1;
		double t = 0;

		while (t < 1) {
			var pos = spline.GetPointOnSpline(t);
			double x = pos.x, y = pos.y;
			
			// NaN coordinates abort with an exception instead of sampling further.
			if (double.IsNaN(x) || double.IsNaN(y))
				throw new ApplicationException("not supported");

			var newPt = new vec2(Math.Floor(x), Math.Floor(y));

			if (!vec2.eq(newPt, lastPt, delta: 1e-5)) {
				// A jump over one pixel: undo the step, halve it and retry; if the parameter falls
				// to zero or below it is pushed just above zero.
				if (Math.Abs(newPt.x-lastPt.x) > 1 || Math.Abs(newPt.y-lastPt.y) > 1) {
					t -= inc; inc *= 0.5; t += inc;
					if (t <= 0) { t = 0.00000001; inc *= 0.5; }
					continue;
					}

				lastPt = newPt;
				points.Add(newPt);

				t += inc;
				continue;
				}
			else {
				// Same pixel as before: grow the step by 1.5 to move on faster.
				inc *= 1.5;
				t += inc;
				continue;
				}
			}

		var p1 = spline.GetEndPoint();
		var remain = new vec2(Math.Floor(p1.x), Math.Floor(p1.y));

		if (!vec2.eq(points[points.Count-1], remain, delta: 1e-5))
			points.Add(remain);
		}


	/// <summary>
	/// Places both control points a third of the segment length in from each end, along the
	/// averaged incoming and segment directions at the start and the averaged segment and outgoing
	/// directions at the end, falling back to the segment direction when neighbours coincide. A
	/// straight (0,0) to (3,0) gives controls (1,0) and (2,0).
	/// </summary>
	private static spline_t splineSetPositions(vec2 rcvecPoint0, vec2 rcvecPoint1, vec2 rcvecPoint2, vec2 rcvecPoint3) {
		var cvec1 = vec2.subtract(rcvecPoint2, rcvecPoint1);
		var fDist = vec2.length(cvec1) / 3;

		cvec1 = vec2.normalise(cvec1);

		var cvec0 =
			vec2.eq(rcvecPoint0, rcvecPoint1, delta: 1e-5)
			? cvec1
			: vec2.normalise(
				vec2.add(
					vec2.normalise(
						vec2.subtract(rcvecPoint1, rcvecPoint0)),
					cvec1));
		
		var cvec2 =
			vec2.eq(rcvecPoint2, rcvecPoint3, delta: 1e-5)
			? cvec1
			: vec2.normalise(
				vec2.add(
					vec2.normalise(
						vec2.subtract(rcvecPoint3, rcvecPoint2)),
					cvec1));
		
		return new spline_t {
			m_cvecPoint1 = rcvecPoint1,
			m_cvecPoint2 = rcvecPoint2,
			m_cvecControl1 = vec2.add(rcvecPoint1, vec2.scale(cvec0, fDist)),
			m_cvecControl2 = vec2.subtract(rcvecPoint2, vec2.scale(cvec2, fDist))
			};
		}
	
		
	}
}
