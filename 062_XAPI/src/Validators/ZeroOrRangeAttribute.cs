/*
 * Extends RangeAttribute so that an int zero passes even outside the range; with (10, 60), 0 and
 * 30 pass while 5 fails.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Validators;

public class ZeroOrRangeAttribute : RangeAttribute
{
    public ZeroOrRangeAttribute(double minimum, double maximum)
        : base(minimum, maximum)
    {
    }

    public ZeroOrRangeAttribute(int minimum, int maximum)
        : base(minimum, maximum)
    {
    }

    public ZeroOrRangeAttribute(Type type, string minimum, string maximum)
        : base(type, minimum, maximum)
    {
    }

    public override bool IsValid(object value)
    {
        // Only a boxed int is treated this way; a double 0.0 still goes through the range check.
        if (value is int num && num == 0)
        {
            return true;
        }

        return base.IsValid(value);
    }
}
