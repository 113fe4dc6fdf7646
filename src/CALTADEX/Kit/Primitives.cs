/*
 * Integer and double geometry value types, with a semicolon-separated text form that their parse
 * methods read back, plus ScopeTrigger, which runs an action on dispose, on a manual trigger or at
 * finalization. Rectangles are stored as origin plus size, and right and bottom are derived as x +
 * width and y + height. The extension helpers build intersections and unions from those edges
 * through rectWithExtremes.
 */
using System;
using System.Collections.Generic;
using static System.Math;
using System.Diagnostics.CodeAnalysis;

// Stores base primitive types and structures

namespace CALTADEX.Kit;

/// <summary>
/// Runs the exit action at most once across Dispose, manualTrigger and the finalizer, because fire
/// clears it after a call returns.
/// </summary>
public sealed class ScopeTrigger : IDisposable
{
    Action _action;

    public ScopeTrigger(Action exitAction)
    {
        _action = exitAction;
    }
    
    public void Dispose()
    {
        fire();
        GC.SuppressFinalize(this);
    }

    ~ScopeTrigger()
    {
        // Reached only if Dispose was never called. The action then runs on the finalizer thread,
        // at a time the garbage collector picks.
        fire();
    }

    public void manualTrigger()
    {
        fire();
    }
    
    void fire()
    {
        if(_action != null)
        {
            _action();
            // The action is cleared only after the call returns. An action that throws therefore
            // stays set and runs again on the next Dispose, manualTrigger or finalization.
            _action = null;
        }
    }
}

/// <summary>
/// Base primitive geometric types
/// </summary>
public static class TLEXT_Primitives
{
    public static int area(this Recti r)
    {
        return r.width * r.height;
    }

    public static Recti scale(this Recti r, int s)
    {
        // Scales origin and size alike: (1, 2, 3, 4) scaled by 2 gives (2, 4, 6, 8).
        return new Recti(r.x * s, r.y * s, r.width * s, r.height * s);
    }
    
    public static double distanceToSq(this Pointi a, Pointi b)
    {
        // The squares are summed in int arithmetic before becoming double. From (0, 0) to (3, 4)
        // this gives 25, and distanceTo then gives 5.
        return ((a.x - b.x) * (a.x - b.x)) + ((a.y - b.y) * (a.y - b.y));     
    }

    public static double distanceTo(this Pointi a, Pointi b)
    {
        return Sqrt(distanceToSq(a, b));
    }

    public static bool intersects(this Recti a, Recti b)
    {
        // Touching edges count as overlap: (0, 0, 10, 10) and (10, 0, 5, 5) meet at x = 10 and are
        // reported as intersecting.
        if(b.left > a.right || b.right < a.left || b.top > a.bottom || b.bottom < a.top)
        {
            return false;
        }
        return true;
    }

    public static Recti intersect(this Recti a, Recti b)
    {
        // There is no overlap check. For disjoint (0, 0, 5, 5) and (10, 0, 5, 5) the left edge is
        // 10 and the right edge is 5, which gives width -5.
        return Recti.rectWithExtremes(Max(a.left, b.left), Max(a.top, b.top), Min(a.right, b.right), Min(a.bottom, b.bottom));
    }

    public static Recti union(this Recti a, Recti b)
    {
        return Recti.rectWithExtremes(Min(a.left, b.left), Min(a.top, b.top), Max(a.right, b.right), Max(a.bottom, b.bottom));
    }

    public static bool contains(this Recti r, double x, double y)
    {
        // Inclusive on all four edges, so (0, 0, 10, 10) contains (10, 10).
        return !(x < r.left || x > r.right || y < r.top || y > r.bottom);     
    }

    public static bool contains(this Recti r, Pointi p)
    {
        return r.contains(p.x, p.y);
    }

    public static bool contains(this Recti r, Pointd p)
    {
        return r.contains(p.x, p.y);
    }
}

/// <summary>
/// Size integer struct
/// </summary>
public struct Sizei
{
    public static readonly Sizei zero = new Sizei(0, 0);   // useful zero value

    public int width;
    public int height;

    public Sizei(int w, int h)
    {
        width = w;
        height = h;
    }
}

/// <summary>
/// Rectangle primitive. Represented as an x, y, width, ht struct
/// </summary>
public struct Recti
{
    public static readonly Recti zero = new Recti(0, 0, 0, 0);

    public int x;
    public int y;
    public int width;
    public int height;
    
    public Recti(int x, int y, int w, int h)
    { this.x = x; this.y = y; width = w; height = h; }

    public Recti(Sizei s)
    { x = y = 0; width = s.width; height = s.height; }

    // alternate names for coordinates
    public int px { get { return x; } set { x = value; } }
    public int py { get { return y; } set { y = value; } }
    public int pw { get { return width; } set { width = value; } }
    public int ph { get { return height; } set { height = value; } }

    public int left { get { return x; } set { x = value; } }
    /// <summary>
    /// Setting right or bottom keeps the origin and changes the size: with x = 5, setting right =
    /// 15 gives width 10.
    /// </summary>
    public int right { get { return x + width; } set { width = value - x; } }
    public int top { get { return y; } set { y = value; } }
    public int bottom { get { return y + height; } set { height = value - y; } }
    public Sizei size { get { return new Sizei(width, height); } }
    
    // these points may be slightly misaligned because of loss of precision when halving the width and height     
    public Pointi topleft { get { return new Pointi(x, y); } }
    public Pointi topRight { get { return new Pointi(x + width, y); } }
    public Pointi bottomleft { get { return new Pointi(x, y + height); } }
    public Pointi bottomRight { get { return new Pointi(x + width, y + height); } }
    /// <summary>
    /// Integer halving truncates, so (0, 0, 5, 5) has centroid (2, 2).
    /// </summary>
    public Pointi centroid { get { return new Pointi(x + (width / 2), y + (height / 2)); } }
    
    public override string ToString()
    {
        return $"{x};{y};{width};{height}";
    }

    /// <summary>
    /// Needs exactly four semicolon-separated integers. Any other count, or a part that doesn't
    /// parse, sets r to zero and returns false. A null string throws from Split.
    /// </summary>
    public static bool tryParse(string s, out Recti r)
    {
        string[] parts = s.Split(';');
        if(parts.Length != 4)
        {
            r = zero;
            return false;
        }
        if(!Int32.TryParse(parts[0], out int x))
        {
            r = zero;
            return false;
        }
        if(!Int32.TryParse(parts[1], out int y))
        {
            r = zero;
            return false;
        }
        if(!Int32.TryParse(parts[2], out int w))
        {
            r = zero;
            return false;
        }
        if(!Int32.TryParse(parts[3], out int h))
        {
            r = zero;
            return false;
        }
        r = new Recti(x, y, w, h); 
        return true;
    }

    public static Recti parse(string s)
    {
        // The success flag is discarded, so malformed text returns zero and can't be told apart
        // from "0;0;0;0".
        Recti.tryParse(s, out Recti r);
        return r;
    }

    public Recti inflate(int dx, int dy)
    {
        // Moves every edge outward: (10, 10, 4, 4) inflated by (2, 1) gives (8, 9, 8, 6). Negative
        // amounts shrink the rectangle.
        return new Recti(x - dx, y - dy, width + (dx * 2), height + (dy * 2));
    }
    
    public static Recti rectWithExtremes(int left, int top, int right, int bottom)
    {
        // Edges aren't reordered, so a right edge left of the left edge yields a negative width.
        return new Recti(left, top, right - left, bottom - top);
    }

    public static Recti rectAtPoint(int x, int y, int w, int h, Nullable<Recti> withinBounds = null)
    {
        // Centers the rectangle on (x, y). For odd sizes the extra unit falls to the right or
        // bottom: w = 5 spans x - 2 to x + 3.
        int xoff = w / 2;
        int yoff = h / 2;         
        Recti r = new Recti(x - xoff, y - yoff, w, h);
        if(withinBounds != null)
        {
            Recti bounds = withinBounds.Value;
            // Clipping works like intersect, so a point outside the bounds can leave a negative
            // width or height.
            r = rectWithExtremes(Max(r.left, bounds.left), Max(r.top, bounds.top), Min(r.right, bounds.right), Min(r.bottom, bounds.bottom));
        }
        return r;
    }
    
    public override bool Equals(object obj)
    {
        // Unboxes without a type check: a non-Recti argument throws InvalidCastException, and null
        // throws NullReferenceException.
        Recti r = (Recti)obj;
        return x == r.x && y == r.y && width == r.width && height == r.height;
    }

    public override int GetHashCode()
    {
        return x ^ y ^ width ^ height;
    }

    public static bool operator==(Recti a, Recti b)
    {
        return a.Equals(b);
    }
    
    public static bool operator!=(Recti a, Recti b)
    {
        return !a.Equals(b);
    }

    public static Recti union(IEnumerable<Recti> rects)
    {
        int xmin = int.MaxValue;
        int xmax = int.MinValue;
        int ymin = int.MaxValue;
        int ymax = int.MinValue;
        // Records whether the sequence had any item, because the sentinel extremes alone would
        // give an overflowing rectangle. An empty sequence returns zero.
        bool contains = false;
        foreach(Recti r in rects)
        {
            contains = true;
            xmin = Min(xmin, r.left);
            ymin = Min(ymin, r.top);
            xmax = Max(xmax, r.right);
            ymax = Max(ymax, r.bottom);
        }
        if(!contains)
        {
            return zero;
        }
        return rectWithExtremes(xmin, ymin, xmax, ymax);
    }
}

/// <summary>
/// Point with integer precision
/// </summary>
public struct Pointi
{
    public static readonly Pointi zero = new Pointi(0, 0);

    public int x;
    public int y;
    
    public Pointi(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString()
    {
        return $"{x};{y}";
    }
    
    /// <summary>
    /// Follows the same rules as Recti.tryParse, but with exactly two fields.
    /// </summary>
    public static bool TryParse(string s, out Pointi r)
    {
        string[] parts = s.Split(';');
        if(parts.Length != 2)
        {
            r = Pointi.zero;
            return false;
        }
        if(!Int32.TryParse(parts[0], out int x))
        {
            r = Pointi.zero;
            return false;
        }
        if(!Int32.TryParse(parts[1], out int y))
        {
            r = Pointi.zero;
            return false;
        }
        r = new Pointi(x, y); 
        return true;
    }
    
    public static Pointi Parse(string s)
    {
        TryParse(s, out Pointi r);
        return r;
    }

    public int X { get { return x; } set { x = value; } }
    public int Y { get { return y; } }

    public override bool Equals(object obj)
    {
        Pointi r = (Pointi)obj;
        return x == r.x && y == r.y;
    }

    public override int GetHashCode()
    {
        return x ^ y;
    }

    public static bool operator==(Pointi a, Pointi b)
    {
        return a.Equals(b);
    }
    
    public static bool operator!=(Pointi a, Pointi b)
    {
        return !a.Equals(b);
    }

    public Pointi add(int dx, int dy)
    {
        return new Pointi(){ x = this.x + dx, y = this.y + dy };
    }

    public Pointi scale(int scale)
    {
        return new Pointi(this.x * scale, this.y * scale);
    }

    public Pointi scale(double scale)
    {
        // Math.Round rounds halves to even by default: (5, 3) scaled by 0.5 is (2.5, 1.5), which
        // rounds to (2, 2).
        return new Pointi((int)Round(this.x * scale), (int)Round(this.y * scale));
    }
}

/// <summary>
/// Point with double precision
/// </summary>
public struct Pointd
{
    public static readonly Pointd zero = new Pointd(0.0, 0.0);
    
    public double x;
    public double y;
    
    public Pointd(double x, double y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString()
    {
        // Formats with the current culture, and TryParse also parses with it. Text written under
        // one culture may not read back as the same value under another.
        return $"{x};{y}";
    }
    
    public static bool TryParse(string s, out Pointd r)
    {
        string[] parts = s.Split(';');
        if(parts.Length != 2)
        {
            r = Pointd.zero;
            return false;
        }
        if(!Double.TryParse(parts[0], out double x))
        {
            r = Pointd.zero;
            return false;
        }
        if(!Double.TryParse(parts[1], out double y))
        {
            r = Pointd.zero;
            return false;
        }
        r = new Pointd(x, y); 
        return true;
    }
    
    public static Pointd Parse(string s)
    {
        TryParse(s, out Pointd r);
        return r;
    }

    public double X { get { return x; } set { x = value; } }
    public double Y { get { return y; } set { y = value; } }

    public override bool Equals(object obj)
    {
        Pointd r = (Pointd)obj;
        // Compares the doubles exactly, so a NaN coordinate makes a point unequal to itself.
        return x == r.x && y == r.y;
    }

    public override int GetHashCode()
    {
        return x.GetHashCode() ^ y.GetHashCode();
    }

    public static bool operator==(Pointd a, Pointd b)
    {
        return a.Equals(b);
    }
    
    public static bool operator!=(Pointd a, Pointd b)
    {
        return !a.Equals(b);
    }
}

/// <summary>
/// Two point line segment using integer precision
/// </summary>
public struct Linei
{
    public Pointi a;
    public Pointi b;
    
    public Linei(Pointi a, Pointi b)
    {
        this.a = a;
        this.b = b;
    }
}
