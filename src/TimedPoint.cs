/*
 * Pairs an X,Y coordinate with the time it was created.
 */
using System;

public sealed class TimedPoint
{
    public double X;

    public double Y;

    public DateTime CreatedAt;

    public TimedPoint(double x, double y)
    {
        // Uses local time, not UTC.
        this.CreatedAt = DateTime.Now;
        this.X = x;
        this.Y = y;
    }
}
