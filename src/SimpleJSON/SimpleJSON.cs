/*
 * Defines the JSON node kinds, each with a fixed numeric code, and the compact and indented text
 * output modes.
 */
using System;
using CALTADEX.f;
using System.Linq.Expressions;

namespace SimpleJSON
{
    public enum JSONNodeType
    {
        Array = 1,
        Object = 2,
        String = 3,
        Number = 4,
        NullValue = 5,
        Boolean = 6,
        None = 7,
        Custom = 0xFF,
    }
    public enum JSONTextMode
    {
        Compact,
        Indent,
    }
}
