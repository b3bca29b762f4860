/*
 * Supplies the local current time through one static property, which is used for stored
 * timestamps.
 */
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.Now;
    }
}
