/*
 * Result kinds of intersecting two rectangles; Error is -1, NoIntersection zero.
 */
namespace DentalHelperLib;

public enum RectangleRectangleIntersectionType
{
    Error = -1,
    NoIntersection = 0,
    PointIntersection = 1,
    LineIntersection = 2,
    Coplanarity = 3,
}
