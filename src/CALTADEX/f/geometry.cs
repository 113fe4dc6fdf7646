namespace CALTADEX.f {
public static class Geometry {
	/// <summary>Determines if a path contains the specified coordinates. This is a useful helper function that acts as an API wrapper
	/// to the underlying paths.</summary>
	/// <see cref="https://en.wikipedia.org/wiki/Even%E2%80%93odd_rule"/>
	public static bool cn_PnPoly(int x, int y, vec2[] V) {
		int n = V.Length-1, cn = 0;
		
		for (int i = 0; i < n; ++i)
			if (((V[i].y <= y) && (V[i+1].y > y)) || ((V[i].y > y) && (V[i+1].y  <= y))) {
				// Only edges straddling y reach here, so the division never has equal y values.
				double vt = (y - V[i].y) / (V[i+1].y - V[i].y);
				if (x < V[i].x + vt * (V[i+1].x - V[i].x))
					++cn;
				}
		
		return (cn&1) != 0;
		}



	/// <summary>Determines if a path contains the specified coordinates. This is a useful helper function that acts as an API wrapper
	/// to the underlying paths.</summary>
	/// <see cref="https://en.wikipedia.org/wiki/Winding_number_algorithm"/>
	public static bool wn_PnPoly(int x, int y, vec2[] V) {
		int wn = 0;

		for (int n = V.Length-1, i = 0; i < n; ++i) {
			if (V[i].y <= y) {
				if (V[i+1].y > y && isLeft(V[i], V[i+1], x, y) > 0)
					wn++;
				}
			else if (V[i+1].y <= y && isLeft(V[i], V[i+1], x, y) < 0)
				wn--;
			}
			
		return wn != 0;
		}


	
	//===================================================================

	// isLeft(): tests if a point is Left|On|Right of an infinite line.
	//    Input:  three points P0, P1, and P2
	//    Return: >0 for P2 left of the line through P0 and P1
	//            =0 for P2 on the line
	//            <0 for P2 right of the line
	//    See: Algorithm 1 "Area of Triangles and Polygons"
	private static int isLeft(vec2 P0, vec2 P1, int x, int y) => (int)(
		(P1.x - P0.x) * (y - P0.y)
		-
		(x -  P0.x) * (P1.y - P0.y)
		);
	}
}
