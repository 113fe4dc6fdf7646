/*
 * Small geometry value types: a double rectangle, an integer rectangle and an RGB colour with
 * named constants. The two rectangles treat edges differently: rect's right and bottom are x+w-1
 * and y+h-1, while recti's are x+w and y+h, and recti's edge setters move one edge while keeping
 * the opposite edge fixed.
 */
using System;

namespace CALTADEX.f {
public struct rect {
	public rect(double x, double y, double w, double h) {
		this.x = x;
		this.y = y;
		this.w = w;
		this.h = h;
		}


	/// <summary>
	/// Width and height are r-l and b-t, so bounds(2,3,10,7) gives 2,3,8,4.
	/// </summary>
	public static rect bounds(double l, double t, double r, double b)
		=> new rect(l, t, r-l, b-t);
	
		
	public double x { get; set; }
	public double y { get; set; }
	public double w { get; set; }
	public double h { get; set; }

	public double top { get { return y; } }
	public double bottom { get { return y + h-1; } }
	public double left { get { return x; } }
	public double right { get { return x + w-1; } }

	public override string ToString() => $"{x},{y},{w},{h}";
	}


public struct recti {
	public recti(int x, int y, int w, int h) {
		this.x = x;
		this.y = y;
		this.w = w;
		this.h = h;
		}


	public static recti bounds(int l, int t, int r, int b)
		=> new recti(l, t, r-l, b-t);

	public static recti bounds(vec2i tl, vec2i br)
		=> bounds(tl.x, tl.y, br.x, br.y);


	/// <summary>
	/// Inclusive at both ends against right and bottom (x+w, y+h): with x=0,w=10 a point at x 10
	/// counts as inside, whereas the static contains uses &lt; there.
	/// </summary>
	public bool contains(vec2i p)
		=>	p.x >= left &&
			p.x <= right &&
			p.y >= top &&
			p.y <= bottom;


	public int x { get; set; }
	public int y { get; set; }
	public int w { get; set; }
	public int h { get; set; }

	public override string ToString () => $"{x},{y},{w},{h}";

	/// <summary>
	/// Setting top keeps bottom fixed: y=5,h=10 then top=8 gives y=8,h=7, bottom still 15;
	/// left/right work the same way on x and w.
	/// </summary>
	public int top { get { return y; } set { h -= (value-y); y = value; }}
	public int bottom { get { return y + h; } set { h = value-y; } }
	public int left { get { return x; } set { w -= (value-x); x = value; } }
	public int right { get { return x + w; } set { w = value-x; } }
	
	public rect drect { get { return new rect(x, y, w, h); }}
	/// <summary>
	/// Integer division rounds down for positive sizes: left 0, w 5 gives center x 2.
	/// </summary>
	public vec2i center { get { return new vec2i(left + w/2, top + h/2); } }


	public static bool contains(recti a, double x, double y)
		=>	x >= a.x &&
			y >= a.y &&
			x < a.right &&
			y < a.bottom;

	public static bool contains(recti a, vec2 p)
		=> contains(a, p.x, p.y);

	public static bool contains(recti a, vec2i p)
		=> contains(a, p.x, p.y);


	/// <summary>
	/// Overlap of the two rectangles; when they don't overlap the size comes out zero or negative,
	/// e.g. 0,0,5,5 with 10,0,5,5 gives x 10, w -5.
	/// </summary>
	public static recti intersect(recti a, recti b) => bounds(
			Math.Max(a.x, b.x),
			Math.Max(a.y, b.y),
			Math.Min(a.x+a.w, b.x+b.w),
			Math.Min(a.y+a.h, b.y+b.h)
			);


	/// <summary>
	/// Compares against right and bottom (x+w, y+h), so rectangles that only touch along an edge
	/// count as intersecting.
	/// </summary>
	public static bool intersects(recti a, recti b)
		=>	a.x <= b.right && 
			b.x <= a.right && 
			a.y <= b.bottom && 
			b.y <= a.bottom;


	public vec2i TopLeft () => new vec2i(left, top);
	public vec2i BottomRight () => new vec2i(right, bottom);

	/// <summary>
	/// Each edge setter keeps the opposite edge fixed, so the bottom-right corner stays where it
	/// was.
	/// </summary>
	public void TopLeft (vec2i pt) { top = pt.y; left = pt.x; }
	public void BottomRight (vec2i pt) { bottom = pt.y; right = pt.x; }



	public static recti union(recti a, recti b) => new recti(
			Math.Min(a.left, b.left),
			Math.Min(a.top, b.top),
			Math.Max(a.right, b.right) - Math.Min(a.left, b.left),
			Math.Max(a.bottom, b.bottom) - Math.Min(a.top, b.top)
			);


	public static recti inflate(recti a, int x, int y) => bounds(
		a.left - x, a.top - y,
		a.right + x, a.bottom + y
		);

	public static recti deflate(recti a, int x, int y) => inflate(a, -x, -y);



	public static bool equal(recti a, recti b) =>
		a.x == b.x &&
		a.y == b.y &&
		a.w == b.w &&
		a.h == b.h;



	/// <summary>
	/// Flips a negative width or height: x=10,w=-4 becomes x=6,w=4.
	/// </summary>
	public static recti normalize(recti r) => bounds(
			Math.Min(r.x, r.x+r.w),
			Math.Min(r.y, r.y+r.h),
			Math.Max(r.x, r.x+r.w),
			Math.Max(r.y, r.y+r.h)
			);
	}



public struct rgb {
	public rgb(int r, int g, int b) {
		this.r = r;
		this.g = g;
		this.b = b;
		}

	public int r { get; set; }
	public int g { get; set; }
	public int b { get; set; }

	public override string ToString() => $"{r},{g},{b}";



	public static readonly rgb
		white = new rgb(255, 255, 255),
		black = new rgb(0, 0, 0),
		red = new rgb(255, 0, 0),
		green = new rgb(0, 255, 0),
		blue = new rgb(0, 0, 255),
		yellow = new rgb(255, 255, 0),
		cyan = new rgb(0, 255, 255),
		magenta = new rgb(255, 0, 255);
	}

}
