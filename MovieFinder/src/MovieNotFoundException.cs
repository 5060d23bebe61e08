using System;

namespace MovieFinder
{
    /// <summary>
    /// Thrown when movie is not found.
    /// </summary>
    class MovieNotFoundException : Exception
    {
    }
}
