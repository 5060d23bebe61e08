using System;

namespace MovieFinder
{
    /// <summary>
    /// Thrown when movie ID is not found.
    /// </summary>
    class MovieIdNotFoundException : Exception
    {
    }
}
