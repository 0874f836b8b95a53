/*
 * Defines the four orderings for an application list, each with a Description attribute holding
 * its display label.
 */
using System.ComponentModel;

namespace AppStat;

public enum ApplicationListSort
{
    [Description("Name (A to Z)")]
    NameAscending = 0,

    [Description("Name (Z to A)")]
    NameDescending = 1,

    [Description("PID (Low to High)")]
    ProcessIdAscending = 2,

    [Description("PID (High to Low)")]
    ProcessIdDescending = 3,
}
