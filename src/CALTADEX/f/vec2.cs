using System;

namespace CALTADEX.f {
/// <summary>
/// Plain 2D vector in double coordinates; the static helpers return new values.
/// </summary>
public struct vec2 {
	public vec2(double x, double y) {
		this.x = x;
		this.y = y;
		}

	public double x { get; set; }
	public double y { get; set; }

	public override string ToString() => $"{x},{y}";

	public static readonly vec2 zero = new vec2(0, 0);

	public static vec2 add(vec2 a, vec2 b) => new vec2(a.x + b.x, a.y + b.y);
	public static vec2 subtract(vec2 a, vec2 b) => new vec2(a.x - b.x, a.y - b.y);
	public static vec2 scale(vec2 a, double s) => new vec2(a.x * s, a.y * s);
	public static double length(vec2 a) => Math.Sqrt(a.x * a.x + a.y * a.y);

	/// <summary>
	/// A zero vector stays zero.
	/// </summary>
	public static vec2 normalise(vec2 a) {
		var l = length(a);
		return l < C.epsilon ? zero : scale(a, 1.0 / l);
		}

	public static bool eq(vec2 a, vec2 b, double delta = C.epsilon)
		=> Math.Abs(a.x - b.x) < delta && Math.Abs(a.y - b.y) < delta;
	}


/// <summary>
/// Plain 2D vector in int coordinates.
/// </summary>
public struct vec2i {
	public vec2i(int x, int y) {
		this.x = x;
		this.y = y;
		}

	public int x { get; set; }
	public int y { get; set; }

	public override string ToString() => $"{x},{y}";
	}
}
