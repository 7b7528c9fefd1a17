/*
 * Abstracts the current UTC time so callers can supply any clock.
 */
using System;

namespace ZenleMex
{
    public interface ITime
    {
        DateTime NowUtc { get; }
    }
}
