/*
 * Declares the options for loading comments and line info and for merging arrays and null values;
 * in the flags enum, Ignore is the zero flag.
 */
using System;

namespace Newtonsoft.Json.Linq
{
    public enum CommentHandling
    {
        Ignore = 0,
        Load = 1,
    }

    public enum LineInfoHandling
    {
        Ignore = 0,
        Load = 1,
    }

    public enum MergeArrayHandling
    {
        Concat = 0,
        Union = 1,
        Replace = 2,
        Merge = 3,
    }

    [Flags]
    public enum MergeNullValueHandling
    {
        Ignore = 0,
        Merge = 1,
    }
}
