/*
 * The API models of DNs that route calls by the time of day (groups, queues, ring groups,
 * receptionists): where calls go in and out of office hours, during breaks and on holidays.
 * RouteService writes them to the DN.
 */
namespace XAPI.Models;

public interface IRouter
{
    XRoute? OfficeRoute { get; }

    XRoute? OutOfOfficeRoute { get; }

    XRoute? BreakRoute { get; }

    XRoute? HolidaysRoute { get; }
}
